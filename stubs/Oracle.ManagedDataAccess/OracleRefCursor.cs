// Stand-in for Oracle's client and server (Oracle.ManagedDataAccess): a REF CURSOR is a
// PostgreSQL refcursor, fetched through Npgsql within the transaction that opened it.
using System;
using System.Data.Common;
using Oracle.ManagedDataAccess.Client;

namespace Oracle.ManagedDataAccess.Types
{
    public class OracleRefCursor : IDisposable
    {
        readonly OracleCommand m_comando;
        readonly string m_nombre;
        DbDataReader m_lector;

        internal OracleRefCursor(OracleCommand p_comando, string p_nombre)
        {
            m_comando = p_comando;
            m_nombre = p_nombre;
        }

        public DbDataReader GetDataReader() =>
            m_lector = m_comando.CrearComando("FETCH ALL IN \"" + m_nombre.Replace("\"", "\"\"") + "\"").ExecuteReader();

        public void Dispose() => m_lector?.Dispose();
    }
}
