/*
 * Runs SQL text passed as a delegate argument, with its named parameters taken from a separate
 * lambda's parameter names, and reads the rows either as interface proxies or as raw records. Also
 * checks which delegate shapes CrearSql refuses, and that named parameters become positional ones
 * in text order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dalrazo.Bd.OracleClient;
using Funcion;
using Xunit;

namespace Dalrazo.Bd.Tests
{
    /// <summary>
    /// OleDb SQL text returning rows, and the named-to-positional conversion, on
    /// MariaDB through MySqlConnector.
    /// </summary>
    public class OleDbSqlTests
    {
        const string c_sql = "SELECT id, nombre, saldo FROM clientes WHERE id BETWEEN @desde AND @desde + 1 AND nombre <> @nombre ORDER BY id";

        static readonly FactoriaMetodos s_factoria = new FactoriaMetodos("OleDb");
        /// <summary>
        /// The lambda's parameter names give the SQL parameter names, which a Func delegate's own
        /// parameters do not carry.
        /// </summary>
        static readonly Func<string, int, string, string> s_sql = (sql, desde, nombre) => sql;

        [Fact]
        public void Consulta_con_los_nombres_del_delegado_sql()
        {
            using var v_transaccion = Bd.TransaccionMariaDb();
            using var v_traza = new Traza();

            var v_consulta = s_factoria.CrearSql<Func<IDbTransaction, string, int, string, IEnumerable<ICliente>>>(s_sql, new Config());
            // With desde at 1, ids 1 and 2 fall in range, and the name given as the last argument
            // is excluded.
            Assert.Equal(new (int, string, decimal?)[] { (1, "Ana", 120.50m), (2, "Luis", null) },
                         v_consulta(v_transaccion, c_sql, 1, "Marta").Select(p_cliente => (p_cliente.Id, p_cliente.Nombre, p_cliente.Saldo)));
            var v_registros = s_factoria.CrearSql<Func<IDbTransaction, string, int, string, IEnumerable<IProxyDataRecord>>>(s_sql, new Config());
            // IProxyDataRecord exposes the raw row through Registro, read here by column name.
            Assert.Equal(new[] { "Ana", "Luis" }, v_registros(v_transaccion, c_sql, 1, "Marta").Select(p_registro => (string)p_registro.Registro["nombre"]));

            var v_lineas = v_traza.Lineas;
            // A Func has no Nombre, so the trace uses its CLR type name with _Sql appended.
            Assert.Equal(2, v_lineas.Count(p_linea => p_linea == ">>> Func`5_Sql('" + c_sql + "', 1, 'Marta')"));
            Assert.Contains("    Id\tNombre\tSaldo", v_lineas);
            Assert.Contains("    1\tAna\t120.50", v_lineas);
            Assert.Contains("    Registro", v_lineas);
            Assert.Equal(2, v_lineas.Count(p_linea => p_linea == "<<< Func`5_Sql()"));
        }

        [Fact]
        public void Rechaza_delegados_sin_transaccion_y_sql_o_sin_filas()
        {
            // Rejected when the delegate is created, because no string follows the transaction to
            // hold the SQL.
            Assert.Throws<InvalidOperationException>(() => s_factoria.CrearSql<Func<IDbTransaction, IEnumerable<ICliente>>>(s_sql, new Config()));
            // A result that is not a sequence is not supported for SQL text.
            Assert.Throws<NotImplementedException>(() => s_factoria.CrearSql<Func<IDbTransaction, string, int>>(s_sql, new Config()));
        }

        [Fact]
        public void Convierte_los_parametros_con_nombre_en_posicionales()
        {
            using var v_transaccion = Bd.TransaccionMariaDb();
            using var v_comando = v_transaccion.Connection.CreateCommand();
            v_comando.Transaction = v_transaccion;
            v_comando.CommandText = "SELECT count(*) FROM clientes WHERE id = @otro OR id = @id OR id = @otro + 10 OR nombre = 'luis@correo.es'";
            foreach (var (v_nombre, v_valor) in new[] { ("id", 1), ("otro", 3) })
            {
                var v_parametro = v_comando.CreateParameter();
                v_parametro.ParameterName = v_nombre;
                v_parametro.Value = v_valor;
                v_comando.Parameters.Add(v_parametro);
            }

            var v_originales = v_comando.Parameters.Cast<IDataParameter>().ToArray();

            v_comando.ConvertNamedParametersToPositionalParameters();

            // Every @name becomes ?, but the @ inside the quoted literal is left alone.
            Assert.Equal("SELECT count(*) FROM clientes WHERE id = ? OR id = ? OR id = ? + 10 OR nombre = 'luis@correo.es'", v_comando.CommandText);
            // Parameters are reordered to their order in the text, otro, id, otro; the first two
            // are the original objects.
            Assert.Same(v_originales[1], v_comando.Parameters[0]);
            Assert.Same(v_originales[0], v_comando.Parameters[1]);
            // otro appears twice, so its value 3 is bound in both of its slots.
            Assert.Equal(new object[] { 3, 1, 3 }, v_comando.Parameters.Cast<IDataParameter>().Select(p_parametro => p_parametro.Value));
            Assert.Equal(2L, v_comando.ExecuteScalar());
        }
    }
}
