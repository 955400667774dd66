/*
 * Checks three things. A delegate returning rows is lazy and runs again on each enumeration.
 * Tracing prints the call, the column headers and each row. A failing routine surfaces as a
 * DalrazoException that names it.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Funcion;
using Xunit;

namespace Dalrazo.Bd.Tests
{
    public interface ICliente
    {
        int Id { get; }
        string Nombre { get; }
        decimal? Saldo { get; }
    }

    /// <summary>
    /// OleDb stored procedures returning rows, on PostgreSQL through Npgsql.
    /// </summary>
    public class OleDbEnumerableTests
    {
        /// <summary>
        /// Nombre gives the routine name used in the call and in the trace.
        /// </summary>
        [Nombre("listar_clientes")]
        public delegate IEnumerable<ICliente> ListarClientes(IDbTransaction p_transaccion, decimal minimo, decimal maximo);

        [Nombre("fallar_listado")]
        public delegate IEnumerable<ICliente> FallarListado(IDbTransaction p_transaccion);

        /// <summary>
        /// Shared by every test in this class; the argument selects the OleDb flavour.
        /// </summary>
        static readonly FactoriaMetodos s_factoria = new FactoriaMetodos("OleDb");

        [Fact]
        public void Lee_las_filas_en_cada_recorrido_y_las_traza()
        {
            using var v_transaccion = Bd.TransaccionPostgres();
            using var v_traza = new Traza();

            var v_clientes = s_factoria.Crear<ListarClientes>(new Config { Traza = true })(v_transaccion, 0m, 100m);
            // Calling the delegate runs nothing yet: the routine is called only when the sequence
            // is enumerated.
            Assert.Equal(0L, Bd.Escalar(v_transaccion, "SELECT count(*) FROM llamadas"));
            Assert.Equal(new (int, string, decimal?)[] { (2, "Luis", null), (3, "Marta", 80m) }, v_clientes.Select(p_cliente => (p_cliente.Id, p_cliente.Nombre, p_cliente.Saldo)));
            Assert.Equal(2, v_clientes.Count());
            // The two enumerations above, Select inside Assert.Equal and then Count, make two
            // calls.
            Assert.Equal(2L, Bd.Escalar(v_transaccion, "SELECT count(*) FROM llamadas"));

            var v_lineas = v_traza.Lineas;
            Assert.Equal(2, v_lineas.Count(p_linea => p_linea == ">>> listar_clientes(0, 100)"));
            Assert.Contains("    Id\tNombre\tSaldo", v_lineas);
            Assert.Contains("    --\t------\t-----", v_lineas);
            // A null Saldo prints as nothing after the tab, and decimals print with two places.
            Assert.Contains("    2\tLuis\t", v_lineas);
            Assert.Contains("    3\tMarta\t80.00", v_lineas);
            Assert.Equal(2, v_lineas.Count(p_linea => p_linea == "<<< listar_clientes()"));

            // ToList forces the enumeration; without it the error would not be raised.
            var v_error = Assert.Throws<DalrazoException>(() => s_factoria.Crear<FallarListado>(new Config())(v_transaccion).ToList());
            Assert.Equal("fallar_listado", v_error.Funcion);
            Assert.Contains("fallo provocado", v_error.Message);
        }
    }
}
