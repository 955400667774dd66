/*
 * Runs the OracleClient flavour: package-qualified routine names, out and ref arguments, and a
 * nullable DateTime argument sent as database null. Also reads rows through a cursor with tracing
 * off, and runs SQL text whose parameter names come from the delegate's own parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Funcion;
using Xunit;

namespace Dalrazo.Bd.Tests
{
    /// <summary>
    /// The OracleClient flavour, on the stand-in Oracle client over PostgreSQL.
    /// </summary>
    public class OracleClientTests
    {
        /// <summary>
        /// The package-qualified name is passed and traced exactly as written.
        /// </summary>
        [Nombre("PKG_CLIENTES.SUMAR")]
        public delegate int Sumar(IDbTransaction p_transaccion, int a, int b);

        [Nombre("PKG_CLIENTES.DIVIDIR")]
        public delegate void Dividir(IDbTransaction p_transaccion, int dividendo, out int cociente, ref int resto);

        [Nombre("PKG_CLIENTES.RENOMBRAR")]
        public delegate void Renombrar(IDbTransaction p_transaccion, int p_id, string p_nombre, DateTime? p_alta);

        [Nombre("PKG_CLIENTES.LISTAR")]
        public delegate IEnumerable<ICliente> ListarClientes(IDbTransaction p_transaccion, decimal minimo);

        public delegate IEnumerable<ICliente> ConsultaClientes(IDbTransaction p_transaccion, string p_sql, int desde, string nombre);

        public delegate IEnumerable<IProxyDataRecord> ConsultaRegistros(IDbTransaction p_transaccion, string p_sql, int desde, string nombre);

        /// <summary>
        /// A separate factory, since the flavour string selects the provider behaviour.
        /// </summary>
        static readonly FactoriaMetodos s_factoria = new FactoriaMetodos("OracleClient");

        [Fact]
        public void Llama_funciones_y_procedimientos()
        {
            var v_config = new Config { Traza = true };
            using var v_transaccion = Bd.TransaccionOracle();
            using var v_traza = new Traza();

            Assert.Equal(5, s_factoria.Crear<Sumar>(v_config)(v_transaccion, 2, 3));
            var v_resto = 5;
            s_factoria.Crear<Dividir>(v_config)(v_transaccion, 17, out var v_cociente, ref v_resto);
            Assert.Equal((3, 2), (v_cociente, v_resto));
            var v_renombrar = s_factoria.Crear<Renombrar>(v_config);
            v_renombrar(v_transaccion, 2, "Luisa", new DateTime(2026, 12, 14, 9, 0, 0));
            // null goes through ValorBd and becomes DBNull, which the check below reads back as
            // DBNull.Value.
            v_renombrar(v_transaccion, 3, "Marta", null);
            // The stored timestamp is concatenated as text in the database's own format.
            Assert.Equal("Luisa 2026-12-14 09:00:00", Bd.Escalar(v_transaccion, "SELECT nombre || ' ' || alta FROM clientes WHERE id = ?", 2));
            Assert.Equal(DBNull.Value, Bd.Escalar(v_transaccion, "SELECT alta FROM clientes WHERE id = ?", 3));

            var v_lineas = v_traza.Lineas;
            // Only the start of the line is compared, since the elapsed time varies.
            Assert.Contains(v_lineas, p_linea => p_linea.StartsWith("<<< PKG_CLIENTES.SUMAR() = 5   // Tiempo transcurrido: "));
            Assert.Contains(">>> PKG_CLIENTES.DIVIDIR(17, cociente, resto:=5)", v_lineas);
            Assert.Contains("    resto = 2", v_lineas);
            Assert.Contains(v_lineas, p_linea => p_linea.StartsWith("<<< PKG_CLIENTES.RENOMBRAR()   // Tiempo transcurrido: "));
        }

        [Fact]
        public void Lee_las_filas_de_un_ref_cursor_sin_trazas()
        {
            using var v_transaccion = Bd.TransaccionOracle();
            using var v_traza = new Traza();

            // Config() leaves tracing off.
            var v_clientes = s_factoria.Crear<ListarClientes>(new Config())(v_transaccion, 50m);
            Assert.Equal(new (int, string, decimal?)[] { (1, "Ana", 120.50m), (3, "Marta", 80m) }, v_clientes.Select(p_cliente => (p_cliente.Id, p_cliente.Nombre, p_cliente.Saldo)));

            // Even with tracing off, the call and return lines are written, with a Sin trazas
            // marker in place of the columns and rows, and the list ends with an empty line. The
            // lines are compared exactly and in order.
            Assert.Equal(new[] { ">>> PKG_CLIENTES.LISTAR(50)", ">>> Sin trazas", "<<< PKG_CLIENTES.LISTAR()", "" }, v_traza.Lineas);
        }

        [Fact]
        public void Consulta_sql_con_los_nombres_del_delegado()
        {
            const string c_sql = "SELECT id, nombre, saldo FROM clientes WHERE id BETWEEN @desde AND @desde + 1 AND nombre <> @nombre ORDER BY id";
            using var v_transaccion = Bd.TransaccionOracle();
            using var v_traza = new Traza();

            // A null first argument makes the parameter names come from ConsultaClientes itself,
            // which declares p_sql, desde and nombre.
            var v_clientes = s_factoria.CrearSql<ConsultaClientes>(null, new Config())(v_transaccion, c_sql, 1, "Marta");
            Assert.Equal(new (int, string, decimal?)[] { (1, "Ana", 120.50m), (2, "Luis", null) }, v_clientes.Select(p_cliente => (p_cliente.Id, p_cliente.Nombre, p_cliente.Saldo)));
            var v_registros = s_factoria.CrearSql<ConsultaRegistros>(null, new Config())(v_transaccion, c_sql, 1, "Marta");
            Assert.Equal(new[] { "Ana", "Luis" }, v_registros.Select(p_registro => (string)p_registro.Registro["nombre"]));

            // The trace name is the delegate's type name followed by _Sql.
            Assert.Contains(">>> ConsultaClientes_Sql('" + c_sql + "', 1, 'Marta')", v_traza.Lineas);
            // A null Saldo prints as an empty column.
            Assert.Contains("    2\tLuis\t", v_traza.Lineas);
        }
    }
}
