/*
 * Describes how each supported .NET type is passed to the database and read back. Each descriptor
 * emits code that turns a value into an object for a parameter, with null becoming DBNull, and
 * code that sets the parameter's DbType. At run time the generated code calls the static ValorBd
 * and ValorNet helpers, which are found by name and argument types, so their signatures must keep
 * matching what is emitted. Estandar is built once and maps each plain and nullable type to its
 * own descriptor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using Dalrazo.Bd.Expresiones;
using Dalrazo.Bd.Sentencias;

namespace Dalrazo.Bd
{
    /// <summary>
    /// How a .NET type travels to and from the database and how it looks in the trace.
    /// </summary>
    public interface IDescriptorTipo
    {
        Type Tipo { get; }
        string FormatoLiteral { get; }
        IExpresion ComoValorBd(IExpresion p_valor);
        ISentencia InicializacionParametroBd(Variable p_parametroBd, IParametro p_parametro);
    }

    public class DescriptorTipo : IDescriptorTipo
    {
        readonly DbType m_tipoBd;

        public DescriptorTipo(Type p_tipo, DbType p_tipoBd, string p_formatoLiteral)
        {
            Tipo = p_tipo;
            m_tipoBd = p_tipoBd;
            FormatoLiteral = p_formatoLiteral;
        }

        /// <summary>
        /// bool, int, long, decimal, double, string, DateTime and the nullable form of each value
        /// type.
        /// </summary>
        public static IDictionary<Type, IDescriptorTipo> Estandar { get; } = CrearEstandar();

        public Type Tipo { get; }
        public string FormatoLiteral { get; }

        /// <summary>
        /// The value is boxed to object first, so the call's single argument matches
        /// ValorBd(object).
        /// </summary>
        public IExpresion ComoValorBd(IExpresion p_valor) => Expresion.Llamada(nameof(ValorBd), typeof(DescriptorTipo), Expresion.ComoReferencia(p_valor));

        public ISentencia InicializacionParametroBd(Variable p_parametroBd, IParametro p_parametro) =>
            Sentencia.Asignacion(Expresion.Propiedad(p_parametroBd, "DbType", typeof(IDataParameter)), Expresion.Entero((int)m_tipoBd));

        /// <summary>
        /// The parameter's Position becomes its argument index.
        /// </summary>
        public static ISentencia InicializacionParametroBd(IDescriptorTipo p_descriptor, Variable p_parametroBd, ParameterInfo p_parametro) =>
            p_descriptor.InicializacionParametroBd(p_parametroBd, Expresion.Parametro(p_parametro));

        // Called by the generated code, so both are public.
        public static object ValorBd(object p_valor) => p_valor ?? DBNull.Value;

        /// <summary>
        /// Example: for decimal? and a boxed 80.00m, ChangeType targets decimal and the unboxing
        /// cast to decimal? succeeds. For DBNull or null it returns null for decimal? and 0 for a
        /// plain int.
        /// </summary>
        public static T ValorNet<T>(object p_valor) =>
            p_valor == null || p_valor is DBNull
                ? default(T)
                : (T)Convert.ChangeType(p_valor, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);

        static IDictionary<Type, IDescriptorTipo> CrearEstandar()
        {
            // string is a reference type, so it has no nullable entry; its literal is quoted, as
            // is DateTime's.
            var v_tipos = new Dictionary<Type, IDescriptorTipo> { [typeof(string)] = new DescriptorTipo(typeof(string), DbType.String, "'{0}'") };
            var v_tiposValor = new[]
            {
                (typeof(bool), DbType.Boolean, "{0}"),
                (typeof(int), DbType.Int32, "{0}"),
                (typeof(long), DbType.Int64, "{0}"),
                (typeof(decimal), DbType.Decimal, "{0}"),
                (typeof(double), DbType.Double, "{0}"),
                (typeof(DateTime), DbType.DateTime, "'{0}'")
            };
            foreach (var (v_tipo, v_tipoBd, v_formato) in v_tiposValor)
            {
                var v_nulable = typeof(Nullable<>).MakeGenericType(v_tipo);
                v_tipos[v_tipo] = new DescriptorTipo(v_tipo, v_tipoBd, v_formato);
                // The nullable key shares the plain type's DbType and literal format.
                v_tipos[v_nulable] = new DescriptorTipo(v_nulable, v_tipoBd, v_formato);
            }
            return v_tipos;
        }
    }
}
