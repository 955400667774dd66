using System;
using Dalrazo.Bd.OleDb;
using Dalrazo.Bd.OracleClient;
using Funcion;

namespace Dalrazo.Bd
{
    /// <summary>
    /// Hands out typed delegates for one connection type, "OleDb" or "OracleClient", built with the
    /// standard type descriptors.
    /// </summary>
    public class FactoriaMetodos
    {
        readonly Func<Type, Config, Delegate> m_factoria;
        readonly Func<Delegate, Type, Config, Delegate> m_factoriaSql;

        public FactoriaMetodos(string p_tipoConexion)
        {
            switch (p_tipoConexion)
            {
                case "OleDb":
                    m_factoria = FactoriaMetodosOleDb.CrearFactoria(DescriptorTipo.Estandar, p_tipoConexion);
                    m_factoriaSql = FactoriaMetodosOleDb.CrearFactoriaSql(DescriptorTipo.Estandar, p_tipoConexion);
                    break;
                case "OracleClient":
                    m_factoria = FactoriaMetodosOracleClient.CrearFactoria(DescriptorTipo.Estandar, p_tipoConexion);
                    m_factoriaSql = FactoriaMetodosOracleClient.CrearFactoriaSql(DescriptorTipo.Estandar, p_tipoConexion);
                    break;
                default:
                    throw new ArgumentException("Tipo de conexión desconocido: " + p_tipoConexion, nameof(p_tipoConexion));
            }
        }

        public TDelegado Crear<TDelegado>(Config p_config) where TDelegado : Delegate =>
            (TDelegado)m_factoria(typeof(TDelegado), p_config);

        /// <summary>
        /// With "OleDb", p_sql's parameter names name the SQL parameters, by position after the
        /// transaction; "OracleClient" takes the delegate type's own names.
        /// </summary>
        public TDelegado CrearSql<TDelegado>(Delegate p_sql, Config p_config) where TDelegado : Delegate =>
            (TDelegado)m_factoriaSql(p_sql, typeof(TDelegado), p_config);
    }
}
