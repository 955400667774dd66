/*
 * Exercises scalar, out/ref and void routine calls through the OleDb flavour and checks the exact
 * trace lines each one writes, including how a failing call is reported.
 */
using System.Data;
using System.Data.Common;
using Funcion;
using Xunit;

namespace Dalrazo.Bd.Tests
{
    /// <summary>
    /// OleDb stored-procedure calls, on MariaDB through MySqlConnector.
    /// </summary>
    public class OleDbProcedimientoTests
    {
        [Nombre("sumar")]
        public delegate int Sumar(IDbTransaction p_transaccion, int a, int b);

        /// <summary>
        /// Without Nombre, the delegate type's name is used as the routine name, as the trace lines
        /// below show.
        /// </summary>
        public delegate void Dividir(IDbTransaction p_transaccion, int dividendo, out int cociente, ref int resto);

        [Nombre("renombrar_cliente")]
        public delegate void RenombrarCliente(IDbTransaction p_transaccion, int p_id, string p_nombre);

        public delegate void Fallar(IDbTransaction p_transaccion);

        static readonly FactoriaMetodos s_factoria = new FactoriaMetodos("OleDb");

        [Fact]
        public void Llama_funciones_y_procedimientos_y_lo_traza()
        {
            var v_config = new Config { Traza = true };
            using var v_transaccion = Bd.TransaccionMariaDb();
            using var v_traza = new Traza();

            Assert.Equal(5, s_factoria.Crear<Sumar>(v_config)(v_transaccion, 2, 3));
            var v_resto = 5;
            // resto goes in as 5 and comes back as 2; cociente is output only.
            s_factoria.Crear<Dividir>(v_config)(v_transaccion, 17, out var v_cociente, ref v_resto);
            Assert.Equal((3, 2), (v_cociente, v_resto));
            s_factoria.Crear<RenombrarCliente>(v_config)(v_transaccion, 2, "Luisa");
            Assert.Equal("Luisa", Bd.Escalar(v_transaccion, "SELECT nombre FROM clientes WHERE id = ?", 2));
            // Here the provider's DbException escapes as is, not wrapped in DalrazoException.
            var v_error = Assert.ThrowsAny<DbException>(() => s_factoria.Crear<Fallar>(v_config)(v_transaccion));
            Assert.Equal("fallo provocado", v_error.Message);

            var v_lineas = v_traza.Lineas;
            Assert.Contains(">>> sumar(2, 3)", v_lineas);
            Assert.Contains(v_lineas, p_linea => p_linea.StartsWith("<<< sumar() = 5   // Tiempo transcurrido: "));
            // Output arguments show only their name and in-out ones show name:=value; string
            // arguments are quoted, as the renombrar line shows.
            Assert.Contains(">>> Dividir(17, cociente, resto:=5)", v_lineas);
            Assert.Contains("    cociente = 3", v_lineas);
            Assert.Contains("    resto = 2", v_lineas);
            // A completed call ends with its elapsed time, written after the return value when
            // there is one.
            Assert.Contains(v_lineas, p_linea => p_linea.StartsWith("<<< Dividir()   // Tiempo transcurrido: "));
            Assert.Contains(">>> renombrar_cliente(2, 'Luisa')", v_lineas);
            Assert.Contains(">>> Fallar()", v_lineas);
            Assert.Contains("Error MySqlConnector.MySqlException al ejecutar Fallar:", v_lineas);
            Assert.Contains("!!! Fallar()", v_lineas);
            // A failed call logs the error and a !!! line in place of the <<< line.
            Assert.DoesNotContain(v_lineas, p_linea => p_linea.StartsWith("<<< Fallar()"));
        }
    }
}
