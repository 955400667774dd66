/*
 * Gives the tests open transactions on MariaDB, on PostgreSQL, and on PostgreSQL through the
 * Oracle client classes. A Lazy per database loads the schema and commits three client rows the
 * first time a transaction on that database is asked for. Escalar runs SQL with positional
 * parameters. Traza captures Trace output between its creation and Dispose, which is why test
 * parallelism is turned off for the whole process.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Xunit;

// The trace is one for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalrazo.Bd.Tests
{
    /// <summary>
    /// The databases that preparar-bd.sh starts, each loaded once per run with its schema and three
    /// clients. Each test works inside a transaction that is never committed.
    /// </summary>
    static class Bd
    {
        static readonly string s_mariaDb = Environment.GetEnvironmentVariable("DALRAZO_MARIADB") ?? "Server=localhost;Database=dalrazo;User ID=dalrazo;Password=dalrazo";
        static readonly string s_postgres = Environment.GetEnvironmentVariable("DALRAZO_POSTGRES") ?? "Host=localhost;Database=dalrazo;Username=dalrazo;Password=dalrazo";
        /// <summary>
        /// Preparar runs on the first read of Value. MariaDB takes "?" markers, while Npgsql takes
        /// $1, $2, $3 for raw positional parameters.
        /// </summary>
        static readonly Lazy<bool> s_esquemaMariaDb = new Lazy<bool>(() => Preparar(new MySqlConnection(s_mariaDb), "mariadb.sql", "INSERT INTO clientes (id, nombre, saldo) VALUES (?, ?, ?)"));
        static readonly Lazy<bool> s_esquemaPostgres = new Lazy<bool>(() => Preparar(new NpgsqlConnection(s_postgres), "postgres.sql", "INSERT INTO clientes (id, nombre, saldo) VALUES ($1, $2, $3)"));

        public static IDbTransaction TransaccionMariaDb() => Abrir(new MySqlConnection(s_mariaDb), s_esquemaMariaDb);
        public static IDbTransaction TransaccionPostgres() => Abrir(new NpgsqlConnection(s_postgres), s_esquemaPostgres);
        /// <summary>
        /// This shares s_esquemaPostgres, so the schema loads once whether an Oracle test or a
        /// PostgreSQL test comes first.
        /// </summary>
        public static IDbTransaction TransaccionOracle() => Abrir(new OracleConnection(s_postgres), s_esquemaPostgres);

        /// <summary>
        /// A null value is sent as DBNull. The result is the first column of the first row, or null
        /// when there are no rows; schema scripts also run through here, and their result is
        /// ignored.
        /// </summary>
        public static object Escalar(IDbTransaction p_transaccion, string p_sql, params object[] p_valores)
        {
            using var v_comando = p_transaccion.Connection.CreateCommand();
            v_comando.Transaction = p_transaccion;
            v_comando.CommandText = p_sql;
            foreach (var v_valor in p_valores)
            {
                var v_parametro = v_comando.CreateParameter();
                v_parametro.Value = v_valor ?? DBNull.Value;
                v_comando.Parameters.Add(v_parametro);
            }
            return v_comando.ExecuteScalar();
        }

        static IDbTransaction Abrir(IDbConnection p_conexion, Lazy<bool> p_esquema)
        {
            // This forces the schema load before the connection opens. If Preparar throws, Lazy
            // caches the exception and rethrows it on every later access.
            _ = p_esquema.Value;
            p_conexion.Open();
            return p_conexion.BeginTransaction();
        }

        /// <summary>
        /// Commits, unlike the test transactions, so the rows stay for every later transaction. The
        /// using block disposes this setup connection.
        /// </summary>
        static bool Preparar(IDbConnection p_conexion, string p_esquema, string p_insercion)
        {
            using (p_conexion)
            {
                p_conexion.Open();
                using var v_transaccion = p_conexion.BeginTransaction();
                Escalar(v_transaccion, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, p_esquema)));
                Escalar(v_transaccion, p_insercion, 1, "Ana", 120.50m);
                // The null balance reaches the database as DBNull through Escalar.
                Escalar(v_transaccion, p_insercion, 2, "Luis", null);
                Escalar(v_transaccion, p_insercion, 3, "Marta", 80m);
                v_transaccion.Commit();
            }
            return true;
        }
    }

    /// <summary>
    /// Collects what the generated methods write to Trace while it is open.
    /// </summary>
    sealed class Traza : IDisposable
    {
        readonly StringWriter m_texto = new StringWriter();
        readonly TextWriterTraceListener m_oyente;

        public Traza()
        {
            m_oyente = new TextWriterTraceListener(m_texto);
            Trace.Listeners.Add(m_oyente);
        }

        /// <summary>
        /// Flushes first so buffered text is included. It splits on '\n' and trims '\r', so
        /// "a\r\nb\r\n" gives ["a", "b", ""], with a trailing empty entry.
        /// </summary>
        public string[] Lineas
        {
            get
            {
                m_oyente.Flush();
                return m_texto.ToString().Split('\n').Select(p_linea => p_linea.TrimEnd('\r')).ToArray();
            }
        }

        /// <summary>
        /// Until this runs, every Trace write in the process, from any test, lands in this writer.
        /// </summary>
        public void Dispose() => Trace.Listeners.Remove(m_oyente);
    }
}
