/*
 * Builds IL piece by piece. Each expression object knows its .NET type and how to push its value,
 * and assignable ones also know how to store a value. The static Expresion factory returns
 * closures that emit IL only when Generar is called with a method's ILGenerator, so one expression
 * tree can be emitted into more than one method. Valor is the single conversion point: every
 * argument, stored value and array element passes through it, so boxing, unboxing and casts follow
 * from each expression's declared Tipo.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd.Expresiones
{
    /// <summary>
    /// A value that is pushed on the evaluation stack.
    /// </summary>
    public interface IExpresion
    {
        /// <summary>
        /// The static type of the pushed value. Valor and the method and constructor lookups rely
        /// on it, so it must match what Generar leaves on the stack.
        /// </summary>
        Type Tipo { get; }
        void Generar(ILGenerator p_il);
    }

    /// <summary>
    /// An expression that can also be stored to: a local, a field, a property or an argument.
    /// </summary>
    public interface IAsignable : IExpresion
    {
        /// <summary>
        /// Emits the whole store, including pushing the value, so callers do not push it
        /// themselves.
        /// </summary>
        void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor);
    }

    [Flags]
    public enum Direccion
    {
        /// <summary>
        /// A ref argument carries both flags, value 3.
        /// </summary>
        Entrada = 1,
        Salida = 2
    }

    public interface IDecorable
    {
    }

    public interface IParametro : IAsignable
    {
        string Nombre { get; }
        Direccion Direccion { get; }
        bool DeEntrada { get; }
        bool DeSalida { get; }
        bool DeEntradaSalida { get; }
    }

    class ExpresionEmitida : IAsignable
    {
        readonly Action<ILGenerator> m_carga;
        readonly Action<ILGenerator, IExpresion> m_asignacion;

        /// <summary>
        /// Only expressions given p_asignacion can be stored to; for the others it stays null.
        /// </summary>
        public ExpresionEmitida(Type p_tipo, Action<ILGenerator> p_carga, Action<ILGenerator, IExpresion> p_asignacion = null)
        {
            Tipo = p_tipo;
            m_carga = p_carga;
            m_asignacion = p_asignacion;
        }

        public Type Tipo { get; }

        public void Generar(ILGenerator p_il) => m_carga(p_il);

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor) => m_asignacion(p_il, p_valor);
    }

    public class This : IExpresion
    {
        public This(Type p_tipo)
        {
            Tipo = p_tipo;
        }

        public Type Tipo { get; }

        /// <summary>
        /// Argument 0 is the instance in an instance method or constructor.
        /// </summary>
        public void Generar(ILGenerator p_il) => p_il.Emit(OpCodes.Ldarg_0);
    }

    /// <summary>
    /// A local, declared the first time it is used in each method.
    /// </summary>
    public class Variable : IAsignable
    {
        /// <summary>
        /// Only the last generator is remembered, so returning to an earlier method after emitting
        /// into another one declares a fresh local there.
        /// </summary>
        ILGenerator m_il;
        LocalBuilder m_local;

        public Variable(Type p_tipo)
        {
            Tipo = p_tipo;
        }

        public Type Tipo { get; }

        LocalBuilder Local(ILGenerator p_il)
        {
            if (m_il != p_il)
            {
                m_il = p_il;
                m_local = p_il.DeclareLocal(Tipo);
            }
            return m_local;
        }

        public void Generar(ILGenerator p_il) => p_il.Emit(OpCodes.Ldloc, Local(p_il));

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            Expresion.Valor(p_il, p_valor, Tipo);
            p_il.Emit(OpCodes.Stloc, Local(p_il));
        }
    }

    /// <summary>
    /// A method argument; out and ref arguments are read and written through their reference.
    /// </summary>
    public class ParametroMetodo : IParametro
    {
        /// <summary>
        /// Kept as short so that Emit picks its Int16 overload, the operand size that ldarg and
        /// starg take.
        /// </summary>
        readonly short m_indice;
        readonly bool m_porReferencia;

        public ParametroMetodo(int p_indice, string p_nombre, Type p_tipo, Direccion p_direccion)
        {
            m_indice = (short)p_indice;
            m_porReferencia = p_tipo.IsByRef;
            Nombre = p_nombre;
            // For out and ref arguments, Tipo is the referenced type, so callers convert values to
            // int and not to int&.
            Tipo = m_porReferencia ? p_tipo.GetElementType() : p_tipo;
            Direccion = p_direccion;
        }

        public string Nombre { get; }
        public Type Tipo { get; }
        public Direccion Direccion { get; }
        public bool DeEntrada => Direccion == Direccion.Entrada;
        public bool DeSalida => Direccion == Direccion.Salida;
        public bool DeEntradaSalida => Direccion == (Direccion.Entrada | Direccion.Salida);

        public void Generar(ILGenerator p_il)
        {
            // For a by-reference argument this loads the address, and ldobj then reads the value
            // through it.
            p_il.Emit(OpCodes.Ldarg, m_indice);
            if (m_porReferencia)
                p_il.Emit(OpCodes.Ldobj, Tipo);
        }

        public void GenerarAsignacion(ILGenerator p_il, IExpresion p_valor)
        {
            if (m_porReferencia)
            {
                // stobj needs the address on the stack below the value, so the address is pushed
                // first.
                p_il.Emit(OpCodes.Ldarg, m_indice);
                Expresion.Valor(p_il, p_valor, Tipo);
                p_il.Emit(OpCodes.Stobj, Tipo);
            }
            else
            {
                Expresion.Valor(p_il, p_valor, Tipo);
                p_il.Emit(OpCodes.Starg, m_indice);
            }
        }
    }

    /// <summary>
    /// The generated delegate's first argument, the transaction the call runs in.
    /// </summary>
    public class ParametroTransaccion : ParametroMetodo
    {
        public ParametroTransaccion() : base(0, "p_transaccion", typeof(IDbTransaction), Direccion.Entrada)
        {
        }
    }

    public static class Expresion
    {
        /// <summary>
        /// Typed as object, so storing it into a reference type needs no cast and it is never
        /// boxed.
        /// </summary>
        public static IExpresion Nulo { get; } = new ExpresionEmitida(typeof(object), p_il => p_il.Emit(OpCodes.Ldnull));

        public static IExpresion Texto(string p_texto) => new ExpresionEmitida(typeof(string), p_il => p_il.Emit(OpCodes.Ldstr, p_texto));

        public static IExpresion Entero(int p_valor) => new ExpresionEmitida(typeof(int), p_il => p_il.Emit(OpCodes.Ldc_I4, p_valor));

        /// <summary>
        /// Logical not: ceq against 0 gives 1 only when the value was 0 (false).
        /// </summary>
        public static IExpresion No(IExpresion p_valor) => new ExpresionEmitida(typeof(bool), p_il =>
        {
            p_valor.Generar(p_il);
            p_il.Emit(OpCodes.Ldc_I4_0);
            p_il.Emit(OpCodes.Ceq);
        });

        /// <summary>
        /// Both operands are pushed unchanged, with no conversion, so they must already have
        /// comparable stack types.
        /// </summary>
        public static IExpresion Igual(IExpresion p_izquierda, IExpresion p_derecha) => new ExpresionEmitida(typeof(bool), p_il =>
        {
            p_izquierda.Generar(p_il);
            p_derecha.Generar(p_il);
            p_il.Emit(OpCodes.Ceq);
        });

        /// <summary>
        /// The store pushes the instance first and then the value converted to the field's type,
        /// the order stfld needs.
        /// </summary>
        public static IAsignable Campo(IExpresion p_instancia, Campo p_campo) => new ExpresionEmitida(p_campo.Tipo,
            p_il =>
            {
                p_instancia.Generar(p_il);
                p_il.Emit(OpCodes.Ldfld, p_campo.m_campo);
            },
            (p_il, p_valor) =>
            {
                p_instancia.Generar(p_il);
                Valor(p_il, p_valor, p_campo.Tipo);
                p_il.Emit(OpCodes.Stfld, p_campo.m_campo);
            });

        public static IAsignable Propiedad(IExpresion p_instancia, string p_nombre, Type p_tipo)
        {
            // Reading calls the getter and storing calls the setter; a null instance gives a
            // static call.
            var v_propiedad = p_tipo.GetProperty(p_nombre);
            return new ExpresionEmitida(v_propiedad.PropertyType,
                p_il => Llamar(p_il, p_instancia, v_propiedad.GetGetMethod()),
                (p_il, p_valor) => Llamar(p_il, p_instancia, v_propiedad.GetSetMethod(), p_valor));
        }

        public static IExpresion Propiedad(string p_nombre, Type p_tipo) => Propiedad(null, p_nombre, p_tipo);

        /// <summary>
        /// The overload is chosen by the argument types, as the compiler would.
        /// </summary>
        public static IExpresion Llamada(IExpresion p_instancia, string p_nombre, Type p_tipo, params IExpresion[] p_argumentos)
        {
            // The method is resolved once, when the expression is built, not at Generar; its
            // return type becomes the expression's Tipo.
            var v_metodo = p_tipo.GetMethod(p_nombre, p_argumentos.Select(p_argumento => p_argumento.Tipo).ToArray());
            return new ExpresionEmitida(v_metodo.ReturnType, p_il => Llamar(p_il, p_instancia, v_metodo, p_argumentos));
        }

        public static IExpresion Llamada(string p_nombre, Type p_tipo, params IExpresion[] p_argumentos) => Llamada((IExpresion)null, p_nombre, p_tipo, p_argumentos);

        public static IExpresion Instancia(Type p_tipo, params IExpresion[] p_argumentos)
        {
            // The arguments' types pick the constructor, but each argument is then converted to
            // that constructor's declared parameter type.
            var v_tipos = p_argumentos.Select(p_argumento => p_argumento.Tipo).ToArray();
            var v_constructor = p_tipo.GetConstructor(v_tipos);
            return Nuevo(p_tipo, v_constructor, v_constructor.GetParameters().Select(p_parametro => p_parametro.ParameterType).ToArray(), p_argumentos);
        }

        public static IExpresion Instancia(Constructor p_constructor, params IExpresion[] p_argumentos) =>
            Nuevo(p_constructor.m_constructor.DeclaringType, p_constructor.m_constructor, p_constructor.m_tipos, p_argumentos);

        public static IExpresion Array<T>(params IExpresion[] p_elementos) => new ExpresionEmitida(typeof(T[]), p_il =>
        {
            // Example with two elements: push 2 and newarr. Then, twice, dup the array, push the
            // index, push the element as T and stelem. That leaves the array alone on the stack.
            p_il.Emit(OpCodes.Ldc_I4, p_elementos.Length);
            p_il.Emit(OpCodes.Newarr, typeof(T));
            for (var v_indice = 0; v_indice < p_elementos.Length; v_indice++)
            {
                p_il.Emit(OpCodes.Dup);
                p_il.Emit(OpCodes.Ldc_I4, v_indice);
                Valor(p_il, p_elementos[v_indice], typeof(T));
                p_il.Emit(OpCodes.Stelem, typeof(T));
            }
        });

        /// <summary>
        /// Value types are boxed; reference types are pushed unchanged, since any of them can be
        /// assigned to object.
        /// </summary>
        public static IExpresion ComoReferencia(IExpresion p_valor) => new ExpresionEmitida(typeof(object), p_il => Valor(p_il, p_valor, typeof(object)));

        /// <summary>
        /// A value read from the database (DBNull included) as the descriptor's .NET type.
        /// </summary>
        public static IExpresion ComoValorNet(IExpresion p_valor, IDescriptorTipo p_descriptor)
        {
            // ValorNet is closed over the descriptor's type, so the expression yields exactly that
            // type, nullable included.
            var v_metodo = typeof(DescriptorTipo).GetMethod(nameof(DescriptorTipo.ValorNet)).MakeGenericMethod(p_descriptor.Tipo);
            return new ExpresionEmitida(p_descriptor.Tipo, p_il => Llamar(p_il, null, v_metodo, p_valor));
        }

        public static IParametro Parametro(ParameterInfo p_parametro) => Parametro(p_parametro, p_parametro.Position);

        /// <summary>
        /// Example: a by-value int is Entrada, out int is Salida, and ref int is Entrada | Salida.
        /// </summary>
        public static IParametro Parametro(ParameterInfo p_parametro, int p_indice) =>
            Parametro(p_indice, p_parametro.Name, p_parametro.ParameterType,
                      !p_parametro.ParameterType.IsByRef ? Direccion.Entrada : p_parametro.IsOut ? Direccion.Salida : Direccion.Entrada | Direccion.Salida);

        public static IParametro Parametro(int p_indice, string p_nombre, Type p_tipo, Direccion p_direccion, IDecorable p_decoracion = null) =>
            new ParametroMetodo(p_indice, p_nombre, p_tipo, p_direccion);

        /// <summary>
        /// Pushes the value converted to p_tipo: boxed, unboxed or cast where the types differ.
        /// </summary>
        internal static void Valor(ILGenerator p_il, IExpresion p_valor, Type p_tipo)
        {
            // Example: int into object emits box; object into int emits unbox.any; object into
            // string emits castclass; string into object emits nothing, since it is assignable.
            p_valor.Generar(p_il);
            var v_tipoValor = p_valor.Tipo;
            if (v_tipoValor == p_tipo)
                return;
            if (v_tipoValor.IsValueType && !p_tipo.IsValueType)
                p_il.Emit(OpCodes.Box, v_tipoValor);
            else if (!v_tipoValor.IsValueType && p_tipo.IsValueType)
                p_il.Emit(OpCodes.Unbox_Any, p_tipo);
            else if (!p_tipo.IsValueType && !p_tipo.IsAssignableFrom(v_tipoValor))
                p_il.Emit(OpCodes.Castclass, p_tipo);
        }

        static void Llamar(ILGenerator p_il, IExpresion p_instancia, MethodInfo p_metodo, params IExpresion[] p_argumentos)
        {
            // When an instance is given, it must lie below the arguments on the stack.
            p_instancia?.Generar(p_il);
            var v_parametros = p_metodo.GetParameters();
            for (var v_indice = 0; v_indice < p_argumentos.Length; v_indice++)
                Valor(p_il, p_argumentos[v_indice], v_parametros[v_indice].ParameterType);
            // A null instance is taken as a static call; an instance call uses callvirt.
            p_il.Emit(p_instancia == null ? OpCodes.Call : OpCodes.Callvirt, p_metodo);
        }

        static IExpresion Nuevo(Type p_tipo, ConstructorInfo p_constructor, Type[] p_tipos, IExpresion[] p_argumentos) => new ExpresionEmitida(p_tipo, p_il =>
        {
            // Each argument is converted to its constructor parameter type before newobj.
            for (var v_indice = 0; v_indice < p_argumentos.Length; v_indice++)
                Valor(p_il, p_argumentos[v_indice], p_tipos[v_indice]);
            p_il.Emit(OpCodes.Newobj, p_constructor);
        });
    }
}
