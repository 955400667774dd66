/*
 * Defines the members of a generated type and emits their bodies. Each body is a function from
 * This to a statement, called once at emission time with a This of the type being built.
 * Tipo.Insertar triggers that emission, and Metodo and Propiedad can also map the result onto an
 * interface member. MetodoDinamico does the same for a standalone DynamicMethod that becomes a
 * delegate rather than a type member.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dalrazo.Bd.Expresiones;
using Dalrazo.Bd.Sentencias;

namespace Dalrazo.Bd
{
    public class Constructor
    {
        internal readonly ConstructorBuilder m_constructor;
        internal readonly Type[] m_tipos;
        readonly TypeBuilder m_tipo;
        readonly Func<This, ISentencia> m_cuerpo;

        public Constructor(MethodAttributes p_atributos, CallingConventions p_convencion, TypeBuilder p_tipo, Type[] p_parametros, Func<This, ISentencia> p_cuerpo)
        {
            // Defined at once, so Expresion.Instancia can reference this constructor before
            // Generar emits its body.
            m_constructor = p_tipo.DefineConstructor(p_atributos, p_convencion, p_parametros);
            m_tipos = p_parametros;
            m_tipo = p_tipo;
            m_cuerpo = p_cuerpo;
        }

        internal void Generar()
        {
            var v_il = m_constructor.GetILGenerator();
            // The base constructor runs first, as a compiler would emit it.
            v_il.Emit(OpCodes.Ldarg_0);
            // Only the base type's public parameterless constructor is looked up, so the base type
            // must have one.
            v_il.Emit(OpCodes.Call, m_tipo.BaseType.GetConstructor(Type.EmptyTypes));
            m_cuerpo(new This(m_tipo)).Generar(v_il);
        }
    }

    public interface IMetodo
    {
        MethodBuilder Definir(TypeBuilder p_tipo);
    }

    public class DefinicionParametroMetodo
    {
        /// <summary>
        /// A shared empty array for methods without parameters.
        /// </summary>
        public static readonly DefinicionParametroMetodo[] ParametrosVacios = new DefinicionParametroMetodo[0];

        public DefinicionParametroMetodo(Type p_tipo)
        {
            Tipo = p_tipo;
        }

        public Type Tipo { get; }
    }

    public class Metodo : IMetodo
    {
        readonly string m_nombre;
        readonly MethodAttributes m_atributos;
        readonly Type m_tipoResultado;
        readonly DefinicionParametroMetodo[] m_parametros;
        readonly Func<This, ISentencia> m_cuerpo;
        /// <summary>
        /// Stays null unless Sobrecarga is called.
        /// </summary>
        MethodInfo m_sobrecarga;

        public Metodo(string p_nombre, MethodAttributes p_atributos, Type p_tipoResultado, DefinicionParametroMetodo[] p_parametros, Func<This, ISentencia> p_cuerpo)
        {
            m_nombre = p_nombre;
            m_atributos = p_atributos;
            m_tipoResultado = p_tipoResultado;
            m_parametros = p_parametros;
            m_cuerpo = p_cuerpo;
        }

        /// <summary>
        /// Makes the method the explicit implementation of an interface method.
        /// </summary>
        public Metodo Sobrecarga(MethodInfo p_metodoInterfaz)
        {
            m_sobrecarga = p_metodoInterfaz;
            return this;
        }

        public MethodBuilder Definir(TypeBuilder p_tipo)
        {
            // Only the parameter types are taken from the definitions; the parameters get no
            // names.
            var v_metodo = p_tipo.DefineMethod(m_nombre, m_atributos, m_tipoResultado, m_parametros.Select(p_parametro => p_parametro.Tipo).ToArray());
            m_cuerpo(new This(p_tipo)).Generar(v_metodo.GetILGenerator());
            if (m_sobrecarga != null)
                p_tipo.DefineMethodOverride(v_metodo, m_sobrecarga);
            return v_metodo;
        }
    }

    /// <summary>
    /// A read-only property.
    /// </summary>
    public class Propiedad
    {
        readonly string m_nombre;
        readonly PropertyAttributes m_atributos;
        readonly Metodo m_getter;

        public Propiedad(string p_nombre, PropertyAttributes p_atributos, Metodo p_getter)
        {
            m_nombre = p_nombre;
            m_atributos = p_atributos;
            m_getter = p_getter;
        }

        public Propiedad Sobrecarga(MethodInfo p_getterInterfaz)
        {
            // Returns the property rather than the getter, so calls keep chaining on Propiedad.
            m_getter.Sobrecarga(p_getterInterfaz);
            return this;
        }

        internal void Definir(TypeBuilder p_tipo)
        {
            var v_getter = m_getter.Definir(p_tipo);
            // The property takes the getter's return type and has no index parameters; no setter
            // is attached.
            p_tipo.DefineProperty(m_nombre, m_atributos, v_getter.ReturnType, null).SetGetMethod(v_getter);
        }
    }

    /// <summary>
    /// A method with a delegate type's own parameters, turned into a delegate of that type.
    /// </summary>
    public class MetodoDinamico
    {
        readonly MethodInfo m_especificacion;
        readonly Func<This, ISentencia> m_cuerpo;

        public MetodoDinamico(MethodInfo p_especificacion, Func<This, ISentencia> p_cuerpo)
        {
            m_especificacion = p_especificacion;
            m_cuerpo = p_cuerpo;
        }

        public Delegate GenerarDelegado(Type p_tipoDelegado)
        {
            // The method is named after the delegate type. Its return and parameter types come
            // from p_especificacion, which must match the delegate for CreateDelegate to succeed.
            var v_metodo = new DynamicMethod(p_tipoDelegado.Name, m_especificacion.ReturnType, m_especificacion.GetParameters().Select(p_parametro => p_parametro.ParameterType).ToArray());
            // This gets no type: the dynamic method has no instance, so argument 0 is the
            // delegate's first parameter.
            m_cuerpo(new This(null)).Generar(v_metodo.GetILGenerator());
            return v_metodo.CreateDelegate(p_tipoDelegado);
        }
    }
}
