/*
 * Sets up a connection and a transaction, loads the schema script and three product rows into it,
 * and then asks FactoriaMetodos for two typed delegates and calls each with a minimum price of 5.
 * The delegates hold no SQL of their own: each gets its procedure name from its Nombre attribute
 * and takes the transaction first. The products come back through the IProducto interface. Nothing
 * is committed, so disposing the transaction at the end of Main drops the schema and the rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using Dalrazo.Bd;
using Funcion;
using Oracle.ManagedDataAccess.Client;

namespace Ejemplo
{
    /// <summary>
    /// The Nombre attribute on the delegate type is what tells the factory which procedure the
    /// delegate calls.
    /// </summary>
    [Nombre("PKG_EJEMPLO.LISTAR_PRODUCTOS")]
    public delegate IEnumerable<IProducto> ListarProductos(IDbTransaction p_transaccion, decimal precioMinimo);

    [Nombre("PKG_EJEMPLO.CONTAR_PRODUCTOS")]
    public delegate int ContarProductos(IDbTransaction p_transaccion, decimal precioMinimo);

    public interface IProducto
    {
        int Id { get; }
        string Nombre { get; }
        decimal Precio { get; }
    }

    /// <summary>
    /// Lists products through a REF CURSOR and counts them through a function, on the PostgreSQL
    /// database that preparar-bd.sh starts, through the stand-in Oracle client. The schema lives
    /// only in the transaction, which is never committed.
    /// </summary>
    static class Programa
    {
        static void Main()
        {
            // Config.Traza is set below, and this listener is what lets those trace lines reach
            // the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // The environment variable, when set, replaces the built-in connection string.
            using var v_conexion = new OracleConnection(Environment.GetEnvironmentVariable("DALRAZO_POSTGRES") ?? "Host=localhost;Database=dalrazo;Username=dalrazo;Password=dalrazo");
            v_conexion.Open();
            using var v_transaccion = v_conexion.BeginTransaction();
            // The schema script is read from the output directory and runs inside the uncommitted
            // transaction, so it has to run before the inserts.
            Ejecutar(v_transaccion, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "esquema.sql")));
            // The three "?" markers bind by position, in the order the values are passed.
            foreach (var (v_id, v_nombre, v_precio) in new[] { (1, "Lápiz", 1.20m), (2, "Cuaderno", 5.50m), (3, "Mochila", 24.90m) })
                Ejecutar(v_transaccion, "INSERT INTO pkg_ejemplo.productos (id, nombre, precio) VALUES (?, ?, ?)", v_id, v_nombre, v_precio);

            // Any connection type other than "OleDb" or "OracleClient" makes the constructor throw
            // ArgumentException.
            var v_factoria = new FactoriaMetodos("OracleClient");
            var v_config = new Config { Traza = true };
            // Each delegate is created with the shared config and called at once on the same
            // transaction, so it sees the rows inserted above.
            foreach (var v_producto in v_factoria.Crear<ListarProductos>(v_config)(v_transaccion, 5m))
                Console.WriteLine("Producto {0}: {1} a {2}", v_producto.Id, v_producto.Nombre, v_producto.Precio);
            Console.WriteLine("Productos de 5 o más: {0}", v_factoria.Crear<ContarProductos>(v_config)(v_transaccion, 5m));
        }

        /// <summary>
        /// Each value becomes an unnamed parameter, added in order, so the binding depends on
        /// position alone; the command is disposed when the method returns.
        /// </summary>
        static void Ejecutar(IDbTransaction p_transaccion, string p_sql, params object[] p_valores)
        {
            using var v_comando = p_transaccion.Connection.CreateCommand();
            // Tying the command to the transaction keeps its work inside the uncommitted
            // transaction, together with everything else Main does.
            v_comando.Transaction = p_transaccion;
            v_comando.CommandText = p_sql;
            foreach (var v_valor in p_valores)
            {
                var v_parametro = v_comando.CreateParameter();
                v_parametro.Value = v_valor;
                v_comando.Parameters.Add(v_parametro);
            }
            v_comando.ExecuteNonQuery();
        }
    }
}
