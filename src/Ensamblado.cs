/*
 * Wraps Reflection.Emit so that types are defined first and created later in one pass. Every
 * module of an assembly appends its types to the assembly's single list. Members are emitted as
 * soon as they are inserted into a Tipo, so all inserting must happen before Ensamblado.Generar.
 * Generar calls CreateType on each type and passes the finished Type to the callback given when
 * that type was defined.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Dalrazo.Bd
{
    public class Ensamblado
    {
        readonly AssemblyBuilder m_ensamblado;
        /// <summary>
        /// Shared by reference with every Modulo, so one Generar call creates the types of all
        /// modules, in the order they were defined.
        /// </summary>
        readonly List<Tipo> m_tipos = new List<Tipo>();

        public Ensamblado(string p_nombre, AssemblyBuilderAccess p_acceso)
        {
            m_ensamblado = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(p_nombre), p_acceso);
        }

        public Modulo DefinirModulo(string p_nombre) => new Modulo(m_ensamblado.DefineDynamicModule(p_nombre), m_tipos);

        /// <summary>
        /// Creates each type in the order it was defined and hands it to its callback. A type that
        /// a callback defines is appended to the list, so it is created in this same loop.
        /// </summary>
        public void Generar()
        {
            // Indexing instead of foreach keeps the loop valid while callbacks append to the list.
            for (var v_indice = 0; v_indice < m_tipos.Count; v_indice++)
                m_tipos[v_indice].Crear();
        }
    }

    public class Modulo
    {
        readonly ModuleBuilder m_modulo;
        readonly List<Tipo> m_tipos;

        internal Modulo(ModuleBuilder p_modulo, List<Tipo> p_tipos)
        {
            m_modulo = p_modulo;
            m_tipos = p_tipos;
        }

        public Tipo DefinirTipo(string p_nombre, TypeAttributes p_atributos, Type p_padre, Type[] p_interfaces, Action<Type> p_callback)
        {
            var v_tipo = new Tipo(m_modulo.DefineType(p_nombre, p_atributos, p_padre, p_interfaces), p_callback);
            m_tipos.Add(v_tipo);
            return v_tipo;
        }
    }

    /// <summary>
    /// A type being built. Each member's body is emitted when the member is inserted.
    /// </summary>
    public class Tipo
    {
        /// <summary>
        /// Public so that callers can hand the TypeBuilder to Constructor and to the other member
        /// builders.
        /// </summary>
        public readonly TypeBuilder builder;
        readonly Action<Type> m_callback;

        internal Tipo(TypeBuilder p_builder, Action<Type> p_callback)
        {
            builder = p_builder;
            m_callback = p_callback;
        }

        /// <summary>
        /// The callback receives the created runtime type, not the builder.
        /// </summary>
        internal void Crear() => m_callback(builder.CreateType());

        public Campo DefinirCampo(string p_nombre, Type p_tipo, FieldAttributes p_atributos) =>
            new Campo(builder.DefineField(p_nombre, p_tipo, p_atributos), p_nombre, p_tipo);

        public void Insertar(Constructor p_constructor) => p_constructor.Generar();

        public void Insertar(IMetodo p_metodo) => p_metodo.Definir(builder);

        public void Insertar(Propiedad p_propiedad) => p_propiedad.Definir(builder);

        public void Insertar(IEnumerable<Propiedad> p_propiedades)
        {
            foreach (var v_propiedad in p_propiedades)
                Insertar(v_propiedad);
        }
    }

    public class Campo
    {
        /// <summary>
        /// Internal so that Expresion.Campo can emit ldfld and stfld against it.
        /// </summary>
        internal readonly FieldInfo m_campo;

        internal Campo(FieldInfo p_campo, string p_nombre, Type p_tipo)
        {
            m_campo = p_campo;
            Nombre = p_nombre;
            Tipo = p_tipo;
        }

        public string Nombre { get; }
        public Type Tipo { get; }
    }
}
