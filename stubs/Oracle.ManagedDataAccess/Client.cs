// Stand-in for Oracle's client and server (Oracle.ManagedDataAccess): every call is handed to
// PostgreSQL through Npgsql. A real application references Oracle's Oracle.ManagedDataAccess.Core.
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Only RefCursor is defined here; Oracle's OracleDbType has many more members.
    /// </summary>
    public enum OracleDbType
    {
        RefCursor = 121
    }

    /// <summary>
    /// Opened from a PostgreSQL connection string.
    /// </summary>
    public class OracleConnection : IDbConnection
    {
        internal readonly NpgsqlConnection m_conexion;

        public OracleConnection(string p_cadenaConexion)
        {
            m_conexion = new NpgsqlConnection(p_cadenaConexion);
        }

        public string ConnectionString { get => m_conexion.ConnectionString; set => m_conexion.ConnectionString = value; }
        public int ConnectionTimeout => m_conexion.ConnectionTimeout;
        public string Database => m_conexion.Database;
        public ConnectionState State => m_conexion.State;

        public void Open() => m_conexion.Open();
        public void Close() => m_conexion.Close();
        public void ChangeDatabase(string p_baseDatos) => m_conexion.ChangeDatabase(p_baseDatos);
        public IDbTransaction BeginTransaction() => new OracleTransaction(this, m_conexion.BeginTransaction());
        public IDbTransaction BeginTransaction(IsolationLevel p_nivel) => new OracleTransaction(this, m_conexion.BeginTransaction(p_nivel));
        public IDbCommand CreateCommand() => new OracleCommand { Connection = this };
        public void Dispose() => m_conexion.Dispose();
    }

    public class OracleTransaction : IDbTransaction
    {
        internal readonly NpgsqlTransaction m_transaccion;

        internal OracleTransaction(OracleConnection p_conexion, NpgsqlTransaction p_transaccion)
        {
            Connection = p_conexion;
            m_transaccion = p_transaccion;
        }

        public IDbConnection Connection { get; }
        public IsolationLevel IsolationLevel => m_transaccion.IsolationLevel;

        public void Commit() => m_transaccion.Commit();
        public void Rollback() => m_transaccion.Rollback();
        public void Dispose() => m_transaccion.Dispose();
    }

    public class OracleParameter : IDbDataParameter
    {
        public OracleDbType OracleDbType { get; set; }
        public DbType DbType { get; set; } = DbType.Object;
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public bool IsNullable => true;
        public string ParameterName { get; set; }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
        public object Value { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public int Size { get; set; }
    }

    class OracleParameterCollection : ArrayList, IDataParameterCollection
    {
        public object this[string p_nombre] { get => this[IndexOf(p_nombre)]; set => this[IndexOf(p_nombre)] = value; }

        public bool Contains(string p_nombre) => IndexOf(p_nombre) >= 0;
        public int IndexOf(string p_nombre) => this.Cast<OracleParameter>().ToList().FindIndex(p_parametro => p_parametro.ParameterName == p_nombre);
        public void RemoveAt(string p_nombre) => RemoveAt(IndexOf(p_nombre));
    }

    /// <summary>
    /// A text command has its "?" markers numbered $1, $2, ... in order. A stored procedure runs
    /// as SELECT * FROM name(...) with its input and input-output parameters in order; the
    /// columns of the row that comes back fill, in order, its return-value, output and
    /// input-output parameters.
    /// </summary>
    public class OracleCommand : IDbCommand
    {
        public string CommandText { get; set; }
        public int CommandTimeout { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public IDbConnection Connection { get; set; }
        public IDataParameterCollection Parameters { get; } = new OracleParameterCollection();
        public IDbTransaction Transaction { get; set; }
        public UpdateRowSource UpdatedRowSource { get; set; }

        public IDbDataParameter CreateParameter() => new OracleParameter();

        public int ExecuteNonQuery()
        {
            using var v_comando = Traducir();
            if (CommandType != CommandType.StoredProcedure)
                return v_comando.ExecuteNonQuery();
            using var v_lector = v_comando.ExecuteReader();
            v_lector.Read();
            var v_salidas = Parameters.Cast<OracleParameter>().Where(p_parametro => p_parametro.Direction != ParameterDirection.Input).ToArray();
            for (var v_indice = 0; v_indice < v_salidas.Length; v_indice++)
            {
                var v_valor = v_lector.GetValue(v_indice);
                v_salidas[v_indice].Value = v_salidas[v_indice].OracleDbType == OracleDbType.RefCursor ? new OracleRefCursor(this, (string)v_valor) : v_valor;
            }
            return -1;
        }

        public IDataReader ExecuteReader() => Traducir().ExecuteReader();
        public IDataReader ExecuteReader(CommandBehavior p_comportamiento) => Traducir().ExecuteReader(p_comportamiento);
        public object ExecuteScalar() => Traducir().ExecuteScalar();
        public void Prepare() => throw new NotSupportedException();
        /// <summary>
        /// Cancel throws in this stub, while Oracle's command tries to cancel a running execution.
        /// </summary>
        public void Cancel() => throw new NotSupportedException();
        /// <summary>
        /// Dispose releases nothing here; Oracle's OracleCommand frees its resources.
        /// </summary>
        public void Dispose() { }

        internal NpgsqlCommand CrearComando(string p_texto, params OracleParameter[] p_parametros)
        {
            var v_comando = new NpgsqlCommand(p_texto, ((OracleConnection)Connection).m_conexion, ((OracleTransaction)Transaction)?.m_transaccion);
            // Oracle sends DbType.DateTime without a time zone; for Npgsql that is DateTime2 (timestamp).
            foreach (var v_parametro in p_parametros)
                v_comando.Parameters.Add(new NpgsqlParameter { DbType = v_parametro.DbType == DbType.DateTime ? DbType.DateTime2 : v_parametro.DbType, Value = v_parametro.Value ?? DBNull.Value });
            return v_comando;
        }

        NpgsqlCommand Traducir()
        {
            var v_parametros = Parameters.Cast<OracleParameter>().ToArray();
            if (CommandType != CommandType.StoredProcedure)
            {
                var v_numero = 0;
                return CrearComando(Regex.Replace(CommandText, @"\?", p_marca => "$" + ++v_numero), v_parametros);
            }
            var v_entradas = v_parametros.Where(p_parametro => p_parametro.Direction == ParameterDirection.Input || p_parametro.Direction == ParameterDirection.InputOutput).ToArray();
            return CrearComando(string.Format("SELECT * FROM {0}({1})", CommandText, string.Join(", ", v_entradas.Select((p_parametro, p_indice) => "$" + (p_indice + 1)))), v_entradas);
        }
    }
}
