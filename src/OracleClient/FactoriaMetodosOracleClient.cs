/*
 * Builds Oracle data-access delegates at run time: each delegate type's Invoke signature is turned
 * into emitted code that calls a stored procedure or runs SQL text. The first delegate parameter
 * is always treated as the transaction, and the rest become database parameters. Delegates
 * returning IEnumerable<T> get two emitted classes in a collectible assembly. One is an element
 * class implementing T, and the other is a lazy enumerator that runs the command on its first
 * MoveNext and builds one element per row. Other delegates get a single method that runs
 * ExecuteNonQuery and copies output and return values back. Every call writes its trace through
 * Trace.WriteLine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Dalrazo.Bd.Expresiones;
using Dalrazo.Bd.Sentencias;

namespace Dalrazo.Bd.OracleClient
{
    /// <summary>
    /// Holds only static methods. No state survives between calls, so every generated delegate
    /// depends only on the type-descriptor dictionary and configuration passed to the factory that
    /// built it.
    /// </summary>
    static class FactoriaMetodosOracleClient
    {
        /// <summary>
        /// Captures the descriptor dictionary and connection type in a closure, so callers can
        /// later ask for one delegate per delegate type and configuration. Each call to the
        /// returned function emits new code; nothing here caches the result.
        /// </summary>
        public static Func<Type, Funcion.Config, Delegate> CrearFactoria(IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion)
        {
            return (p_tipoDelegado, p_config) => Crear(p_tipos, p_tipoDelegado, p_config, p_tipoConexion);
        }

        /// <summary>
        /// Reads the delegate's Invoke signature and picks a generator from its return type. A
        /// constructed IEnumerable&lt;&gt; return gets the lazy stored-procedure enumerator, and
        /// any other type (void included) gets the non-query method. The chosen MetodoDinamico then
        /// produces a delegate of the requested type.
        /// </summary>
        static Delegate Crear(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, Funcion.Config p_config, string p_tipoConexion)
        {
            // Invoke carries the delegate's real parameter list and return type, so it serves as
            // the spec of the method to generate.
            var v_funcion = p_tipoDelegado.GetMethod("Invoke");
            // SingleOrDefault yields null when the attribute is absent and throws
            // InvalidOperationException if more than one NombreAttribute is found.
            var v_atributoNombre = (NombreAttribute)p_tipoDelegado.GetCustomAttributes(typeof(NombreAttribute), false).SingleOrDefault();
            // The attribute's name, when present, overrides the delegate type name as the stored
            // procedure that gets called. For example, a delegate type named LeerClientes with no
            // attribute calls a procedure called LeerClientes.
            var v_nombreFuncion = v_atributoNombre == null ? p_tipoDelegado.Name : v_atributoNombre.Nombre;
            var v_tipoResultado = v_funcion.ReturnType;
            var v_parametros = v_funcion.GetParameters();
            MetodoDinamico v_metodoDinamico;
            // Only a closed generic IEnumerable<T> qualifies; a return type such as List<T> or
            // IEnumerable (non-generic) falls to the non-query branch.
            if (v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                v_metodoDinamico = CrearMetodoEnumerable(p_tipos, v_nombreFuncion, p_tipoDelegado, v_funcion, v_tipoResultado, v_parametros, p_config);
            else
                v_metodoDinamico = CrearMetodoNonQuery(p_tipos, v_nombreFuncion, v_funcion, v_parametros, p_config);
            // The delegate is built from the dynamic method for the exact delegate type passed in,
            // so its signature must match the Invoke method used above.
            return v_metodoDinamico.GenerarDelegado(p_tipoDelegado);
        }

        /// <summary>
        /// Same pattern as CrearFactoria, but the returned function also receives a delegate
        /// argument that it forwards to CrearSql together with the type and configuration.
        /// </summary>
        public static Func<Delegate, Type, Funcion.Config, Delegate> CrearFactoriaSql(IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion)
        {
            return (p_sql, p_tipoDelegado, p_config) => CrearSql(p_tipos, p_sql, p_tipoDelegado, p_config, p_tipoConexion);
        }

        /// <summary>
        /// Variant for delegates whose second parameter carries SQL text instead of naming a stored
        /// procedure; the SQL is read from that argument at run time.
        /// </summary>
        static Delegate CrearSql(IDictionary<Type, IDescriptorTipo> p_tipos, Delegate p_sql, Type p_tipoDelegado, Funcion.Config p_config, string p_tipoConexion)
        {
            var v_funcion = p_tipoDelegado.GetMethod("Invoke");
            var v_tipoResultado = v_funcion.ReturnType;
            var v_parametros = v_funcion.GetParameters();
            MetodoDinamico v_metodoDinamico;
            // Uses the same closed IEnumerable<T> test as Crear to pick the SQL enumerator
            // generator.
            if (v_tipoResultado.IsGenericType && v_tipoResultado.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                v_metodoDinamico = CrearMetodoEnumerableSql(p_tipos, p_tipoDelegado, v_funcion, v_tipoResultado, v_parametros, p_config);
            else
                throw new System.NotImplementedException();
            return v_metodoDinamico.GenerarDelegado(p_tipoDelegado);
        }

        /// <summary>
        /// Looks up the descriptor that knows how to convert a .NET type to and from database
        /// values. A by-reference type (an out or ref parameter, such as Int32&amp;) is unwrapped
        /// to its element type first, so int and ref int share one entry.
        /// </summary>
        static IDescriptorTipo ObtenerDescriptor(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipo)
        {
            // GetElementType on a by-ref type returns the referenced type, for example Int32&
            // becomes Int32.
            if (p_tipo.IsByRef)
                p_tipo = p_tipo.GetElementType();
            // The dictionary indexer throws KeyNotFoundException when no descriptor is registered
            // for the type, so every parameter, property and return type used by a delegate must
            // have an entry.
            return p_tipos[p_tipo];
        }

        // COLECCIÓN DE REGISTROS

        static MetodoDinamico CrearMetodoEnumerable(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoDelegado,
                MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config)
        {
            // RunAndCollect makes the dynamic assembly collectible, so it can be unloaded once the
            // generated types and delegates are unreachable. Type names are prefixed with the
            // delegate name, so each delegate gets its own assembly.
            var v_ensamblado = new Ensamblado(p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
            var v_modulo = v_ensamblado.DefinirModulo(p_tipoDelegado.Name + "_Modulo");
            // Stays null until the innermost callback runs. The method therefore depends on those
            // callbacks having run by the time Generar returns, or it returns null.
            MetodoDinamico v_metodoDinamico = null;
            // The element type is defined first, and its callback receives the element Type that
            // the enumerator needs. The enumerator's callback in turn receives the enumerator Type
            // that the delegate body needs.
            CrearTipoElemento(v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento =>
                CrearTipoEnumerador(p_tipos, v_modulo, p_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, p_tipoEnumerador =>
                   {
                       // Stands for the delegate's first argument, the transaction, when the
                       // enumerator is constructed.
                       var v_parametroTransaccion = new ParametroTransaccion();
                       // Empty().DefaultIfEmpty(x) yields a one-item sequence holding x, so the
                       // array is the transaction followed by an expression for every later Invoke
                       // parameter. For (tx, int a, string b) it becomes [tx, a, b], matching the
                       // enumerator constructor's parameter order.
                       var v_parametros = Enumerable.Empty<IParametro>()
                                                   .DefaultIfEmpty(v_parametroTransaccion)
                                                   .Concat(p_especificacionMetodo.GetParameters()
                                                                                .Skip(1)
                                                                                .Select(p_info => Expresion.Parametro(p_info)))
                                                   .ToArray();
                       // The generated delegate does no database work: it only returns a new
                       // enumerator instance holding the arguments. The command runs later, when
                       // MoveNext is first called.
                       v_metodoDinamico = new MetodoDinamico(p_especificacionMetodo, p_this => Sentencia.Return(Expresion.Instancia(p_tipoEnumerador, v_parametros)));
                   }))
               ;
            // Emits every type defined on the module; the types and the dynamic method must be
            // complete before this call.
            v_ensamblado.Generar();
            return v_metodoDinamico;
        }

        /// <summary>
        /// Defines the class that serves as both the IEnumerable&lt;T&gt; returned to callers and
        /// its own IEnumerator&lt;T&gt;. It keeps the arguments, the state, the current row and the
        /// open command, cursor and reader in fields, and frees them in Dispose.
        /// </summary>
        static void CrearTipoEnumerador(IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion, Type p_tipoDelegado, 
                ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Funcion.Config p_config, Action<Type> p_callback)
        {
            // The same generic argument T from IEnumerable<T> closes both IEnumerator<T> and
            // IEnumerable<T>.
            var v_tipoEnumeradorGenerico = typeof(System.Collections.Generic.IEnumerator<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
            var v_tipoEnumerableGenerico = typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
            // The generic and non-generic enumerator and enumerable interfaces plus IDisposable;
            // the emitted members below supply their methods.
            var v_interfaces = new[] { v_tipoEnumeradorGenerico, typeof(System.Collections.IEnumerator), v_tipoEnumerableGenerico, typeof(System.Collections.IEnumerable), typeof(IDisposable) };
            // Public sealed class deriving from object; the callback is passed along and later
            // receives the finished type.
            var v_enumerador = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Enumerador", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass, typeof(object), v_interfaces, p_callback);
            // One private field per delegate parameter, named after the parameter with a trailing
            // underscore. Field 0 always holds the transaction, which MoveNext relies on.
            var v_campos = p_parametros.Select(p_parametro => v_enumerador.DefinirCampo(p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private)).ToArray();
            // 0 means the command has not run yet; MoveNext sets it to 1 after the first
            // execution, so later calls only read rows.
            var v_estado = v_enumerador.DefinirCampo("estado_", typeof(int), FieldAttributes.Private);
            var v_tipoRegistro = p_tipoResultado.GetGenericArguments()[0];
            // Holds the record built by the last successful MoveNext; both Current getters return
            // it, and it is null before the first row.
            var v_current = v_enumerador.DefinirCampo("current_", v_tipoRegistro, FieldAttributes.Private);
            var v_comando = v_enumerador.DefinirCampo("command_", typeof(IDbCommand), FieldAttributes.Private);
            // Type.GetType with an assembly-qualified name returns null if that Oracle assembly
            // can't be resolved, and the field type then can't be given.
            var v_oracleRefCursor = v_enumerador.DefinirCampo("oracleRefCursor_", Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess"), FieldAttributes.Private);
            // Dispose frees the cursor, the reader and the command independently, so each has its
            // own field.
            var v_dataReader = v_enumerador.DefinirCampo("dataReader_", typeof(IDataReader), FieldAttributes.Private);
            // Takes the delegate's parameters in order and copies each into its field, then sets
            // the state to 0 and the other fields to null. Argument slot 0 is this, so the
            // parameter at Position 0 (the transaction) is read from argument 1, Position 1 from
            // argument 2, and so on.
            var v_constructor = new Constructor(
                    MethodAttributes.Public | MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder, p_parametros.Select(p_parametro => p_parametro.ParameterType).ToArray(),
                    p_this => Sentencia.Nop()
                                .Luego(p_parametros.Zip(v_campos, (p_parametro, p_campo) => Sentencia.Asignacion(Expresion.Campo(p_this, p_campo), Expresion.Parametro(p_parametro, p_parametro.Position + 1))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_estado), Expresion.Entero(0)))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_current), Expresion.Nulo))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                .Luego(Sentencia.Return()));
            // Registering the constructor is required before the GetEnumerator body below can
            // instantiate it.
            v_enumerador.Insertar(v_constructor);
            // Private explicit implementation of the non-generic IEnumerator.Current; Sobrecarga
            // maps it onto the interface getter so the private name doesn't conflict with the
            // generic one below.
            v_enumerador.Insertar(
                    new Propiedad("Current", System.Reflection.PropertyAttributes.None, new Metodo("get_Current",
                                                                                 MethodAttributes.Private 
                                                                               | MethodAttributes.Final 
                                                                               | MethodAttributes.HideBySig 
                                                                               | MethodAttributes.NewSlot 
                                                                               | MethodAttributes.Virtual 
                                                                               | MethodAttributes.SpecialName,
                                                                                 typeof(object), DefinicionParametroMetodo.ParametrosVacios, p_this => 
                                                                                               Sentencia.Return(Expresion.Campo(p_this, v_current))))
                                .Sobrecarga(typeof(System.Collections.IEnumerator).GetProperty("Current").GetGetMethod()));
            // Reset always throws NotSupportedException; the trailing Return is never reached but
            // completes the method body.
            v_enumerador.Insertar(new Metodo("Reset",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(void),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(Sentencia.Throw(Expresion.Instancia(typeof(NotSupportedException))), Sentencia.Return())));
            // Typed Current for IEnumerator<T>, returning the same field as the object getter so
            // both views agree.
            v_enumerador.Insertar(
                    new Propiedad("Current", System.Reflection.PropertyAttributes.None, new Metodo("get_Current", 
                                                                                 MethodAttributes.Private 
                                                                               | MethodAttributes.Final 
                                                                               | MethodAttributes.HideBySig 
                                                                               | MethodAttributes.NewSlot 
                                                                               | MethodAttributes.Virtual 
                                                                               | MethodAttributes.SpecialName,
                                                                                 v_tipoRegistro, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return(Expresion.Campo(p_this, v_current))))
                                .Sobrecarga(v_tipoEnumeradorGenerico.GetProperty("Current").GetGetMethod()));
            // MoveNext is emitted separately because it holds all the database work. It receives
            // every field so its state machine can read and store them.
            CrearMetodo__IEnumerator_MoveNext(p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_oracleRefCursor, v_dataReader, p_config);
            // The non-generic IEnumerable.GetEnumerator throws NotSupportedException, so only code
            // that goes through IEnumerable<T> (as foreach over the typed result does) can
            // enumerate.
            v_enumerador.Insertar(new Metodo("GetEnumerator",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(System.Collections.IEnumerator),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(Sentencia.Throw(Expresion.Instancia(typeof(NotSupportedException))), Sentencia.Return())));
            // Returns a fresh enumerator built from the stored argument fields, so each foreach
            // starts at state 0 and runs the procedure again. The instance returned by the
            // delegate is never advanced by a foreach, only its copies are.
            v_enumerador.Insertar(new Metodo("GetEnumerator",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  v_tipoEnumeradorGenerico,
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Return(Expresion.Instancia(v_constructor, v_campos.Select(p_campo => Expresion.Campo(p_this, p_campo)).ToArray())))
                                .Sobrecarga(v_tipoEnumerableGenerico.GetMethod("GetEnumerator")));
            // Disposes the ref cursor, then the reader, then the command, each only when non-null,
            // and sets each field to null. A second Dispose therefore frees nothing twice, though
            // it writes the closing trace line again.
            v_enumerador.Insertar(new Metodo("Dispose", 
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(void),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(
                                                      Sentencia.Luego(
                                                      Sentencia.Luego(
                                                      Sentencia.Luego(
                                                      Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo))
                                                              , Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_oracleRefCursor), "Dispose", typeof(IDisposable))
                                                                              , Sentencia.Asignacion(Expresion.Campo(p_this, v_oracleRefCursor), Expresion.Nulo))
                                                      )
                                                      , Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                                              , Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_dataReader), "Dispose", typeof(IDisposable))
                                                                              , Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                                      )
                                                      )
                                                      , Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                                              , Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_comando), "Dispose", typeof(IDisposable))
                                                                              , Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                                      )
                                                      )
                                                      , Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("<<< {0}()", p_nombreFuncion)))
                                                      )
                                                      , Sentencia.Return()
                                                      )
                                                  ));
        }

        /// <summary>
        /// Emits the MoveNext state machine. In state 0 it builds a stored-procedure command on the
        /// transaction's connection, binds the parameters plus a trailing output cursor, and runs
        /// it. Then on every call it reads one row and turns the columns into a new element
        /// instance.
        /// </summary>
        static void CrearMetodo__IEnumerator_MoveNext(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoResultado,
                                                      ParameterInfo[] p_parametros, Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos,
                                                      Campo p_estado, Campo p_current, Campo p_comando, Campo p_oracleRefCursor, Campo p_dataReader, Funcion.Config p_config)
        {
            // Locals of the emitted method; in later states they are reloaded from the fields,
            // because locals don't survive between MoveNext calls.
            var v_comando = new Variable(typeof(IDbCommand));
            var v_transaccion = new Variable(typeof(IDbTransaction));
            var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
            var v_oracleCursor = new Variable(Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess"));
            var v_dataReader = new Variable(typeof(IDataReader));
            var v_crono = new Variable(typeof(Stopwatch));
            // Properties are taken from T by declaration order; GetProperties on an interface
            // returns only its own members, not those of inherited interfaces. Column i of the
            // cursor is bound to property i.
            var v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany(p_interfazElemento => p_interfazElemento.GetProperties()).ToArray();
            // Typed as the Oracle parameter class, not IDataParameter, so its OracleDbType
            // property can be set.
            var v_parametroDataReader = new Variable(Type.GetType("Oracle.ManagedDataAccess.Client.OracleParameter,Oracle.ManagedDataAccess"));
            // Pairs each Invoke parameter after the transaction with its field and a new
            // IDataParameter local. For (tx, int a, DateTime b) this gives two entries, for a and
            // b, each with the descriptor for its type.
            var v_parametros = p_parametros.Skip(1)
                                           .Zip(p_campos.Skip(1),
                                                (p_parametro, p_campo) =>
                                                         new { Parametro= p_parametro, Campo= p_campo,
                                                               ParametroBd= new Variable(typeof(IDataParameter)), Descriptor= ObtenerDescriptor(p_tipos, p_parametro.ParameterType) })
                                           .ToArray();
            // The descriptors of the element properties, with their column positions, used to
            // convert reader values when the record is built.
            var v_descriptores = v_propiedades.Select((p_propiedad, p_indice) => new {Descriptor= ObtenerDescriptor(p_tipos, p_propiedad.PropertyType), Posicion= p_indice}).ToArray();
            // Receives IDataReader.Read's result so the method can return false when the rows run
            // out.
            var v_resultado = new Variable(typeof(bool));
            // Same slot layout as the other interface methods; the emitted body is assembled below
            // from v_preparacion, v_llamada, v_cabecera and v_lectura, each built on the previous
            // one.
            p_enumerador.Insertar(
                    new Metodo("MoveNext", 
                                     (  MethodAttributes.Public 
                                      | MethodAttributes.Final
                                      | MethodAttributes.HideBySig 
                                      | MethodAttributes.NewSlot 
                                      | MethodAttributes.Virtual),
                                      typeof(bool),
                                      DefinicionParametroMetodo.ParametrosVacios, 
                                      p_this =>
                    {
                        // Creates the command from the transaction's connection and binds it to
                        // that transaction as a stored-procedure call named after the function.
                        // Each input parameter is added in declaration order and its Value is set
                        // through the descriptor from the stored field. Then an output parameter
                        // with a fixed OracleDbType is added last, and the command is saved in its
                        // field. When there are parameters, a trace line with their formatted
                        // values follows.
                        var v_preparacion = Sentencia.LuegoSi(
                                Sentencia.Asignacion(v_transaccion, Expresion.Campo(p_this, p_campos[0]))
                                         .Luego(Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection))))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction))))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.StoredProcedure)))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), Expresion.Texto(p_nombreFuncion)))
                                         .Luego(Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand))))
                                         .Luego(v_parametros.Select(p_parametro => Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand)))
                                                                                                 .Luego(Sentencia.Llamada(v_coleccionParametros, "Add", typeof(System.Collections.IList), p_parametro.ParametroBd))
                                                                                                 .Luego(DescriptorTipo.InicializacionParametroBd(p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro))
                                                                                                 .Luego(Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(Expresion.Campo(p_this, p_parametro.Campo))))))
                                         .Luego(Sentencia.Asignacion(v_parametroDataReader, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand))))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_parametroDataReader, "OracleDbType", Type.GetType("Oracle.ManagedDataAccess.Client.OracleParameter,Oracle.ManagedDataAccess")), Expresion.Entero(121)))
                                         .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_parametroDataReader, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ParameterDirection.Output)))
                                         .Luego(Sentencia.Llamada(v_coleccionParametros, "Add", typeof(System.Collections.IList), v_parametroDataReader))
                                         .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_comando), v_comando))
                              , p_parametros.Skip(1).Any()
                              , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format(">>> {0}({1})", p_nombreFuncion, p_parametros.Skip(1).Select((parameterInfo, index) => parameterInfo.IsDefined(typeof(OutAttribute), false) ? parameterInfo.Name : String.Format(ObtenerDescriptor(p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index.ToString() + "}")).Aggregate((a,b) => a + ", " + b))), Expresion.Array<Object>(p_campos.Skip(1).Select(p_campo => Expresion.ComoReferencia(Expresion.Campo(p_this, p_campo))).ToArray()))));
                        // Without parameters the trace line is just the empty call form, e.g. ">>>
                        // LeerClientes()". The command is then run with ExecuteNonQuery, and the
                        // last parameter's Value is taken as the ref cursor. GetDataReader opens
                        // the reader over that cursor, and both are kept in fields for later rows
                        // and for Dispose.
                        var v_llamada = Sentencia.LuegoSi(
                                Sentencia.LuegoSi(v_preparacion
                                                , !p_parametros.Skip(1).Any()
                                                , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format(">>> {0}()", p_nombreFuncion))))
                              , !p_config.Traza
                              , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(">>> Sin trazas")))
                                .Luego(Sentencia.Llamada(v_comando, "ExecuteNonQuery", typeof(IDbCommand)))
                                .Luego(Sentencia.Asignacion(v_oracleCursor, Expresion.Propiedad(v_parametroDataReader, "Value", typeof(IDataParameter))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_oracleRefCursor), v_oracleCursor))
                                .Luego(Sentencia.Asignacion(v_dataReader, Expresion.Llamada(v_oracleCursor, "GetDataReader", Type.GetType("Oracle.ManagedDataAccess.Types.OracleRefCursor,Oracle.ManagedDataAccess"))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_dataReader), v_dataReader))
                                .Luego(Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch))));
                        // With tracing on, prints the property names joined by tabs and a matching
                        // line of dashes; properties Id and Nombre give "    Id\tNombre" and "
                        // --\t------". Aggregate needs at least one property here.
                        var v_cabecera = Sentencia.LuegoSi(
                                Sentencia.LuegoSi(v_llamada
                                                , p_config.Traza
                                                , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => propertyInfo.Name).Aggregate((a,b) => a + "\t" + b)))))
                              , p_config.Traza
                              , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => new String('-', propertyInfo.Name.Length)).Aggregate((a,b) => a + "\t" + b)))));
                        // In state 0 the command is executed and the state is set to 1. In later
                        // states the stored command and reader are reloaded into locals. Any
                        // exception from Read is wrapped in DalrazoException, carrying the
                        // message and the procedure name.
                        var v_lectura = Sentencia.Luego(
                                Sentencia.Luego(
                                    Sentencia.Si(Expresion.Igual(Expresion.Campo(p_this, p_estado), Expresion.Entero(0))
                                               , Sentencia.Luego(v_cabecera, Sentencia.Asignacion(Expresion.Campo(p_this, p_estado), Expresion.Entero(1)))
                                               , Sentencia.Luego(Sentencia.Asignacion(v_comando, Expresion.Campo(p_this, p_comando))
                                                               , Sentencia.Asignacion(v_dataReader, Expresion.Campo(p_this, p_dataReader))))
                                  , Sentencia.Try(Sentencia.Asignacion(v_resultado, Expresion.Llamada(Expresion.Campo(p_this, p_dataReader), "Read", typeof(IDataReader)))
                                                , Sentencia.Catch<Exception>(
                                                    p_excepcion => Sentencia.Throw(Expresion.Instancia(typeof(DalrazoException), Expresion.Propiedad(p_excepcion, "Message", typeof(Exception)), Expresion.Texto(p_nombreFuncion))))))
                              , Sentencia.Si(Expresion.No(v_resultado), Sentencia.Return(Expresion.Entero(0))));
                        // With tracing on, writes each row's raw column values with the invariant
                        // culture. Then each column is converted through its property's
                        // descriptor, and the element is built with those values in property
                        // order. Returning 1 reports that Current now holds a row.
                        return Sentencia.LuegoSi(v_lectura
                                               , p_config.Traza
                                               , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => "{" + index.ToString() + "}").Aggregate((a,b) => a + "\t" + b))), Expresion.Array<Object>(v_propiedades.Select((p_propiedad, p_indice) => Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_indice))).ToArray()))))
                                        .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_descriptores.Select(p_propiedad => Expresion.ComoValorNet(Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_propiedad.Posicion)), p_propiedad.Descriptor)).ToArray())))
                                        .Luego(Sentencia.Return(Expresion.Entero(1)));
                    }));
        }

        /// <summary>
        /// Defines a sealed class implementing the record interfaces from IEnumerable&lt;T&gt;: one
        /// private field per property, a constructor taking the values in property order, and a
        /// public getter per property. Instances are immutable once built.
        /// </summary>
        static void CrearTipoElemento(Modulo p_modulo, Type p_tipoDelegado, Type p_tipoResultado, Funcion.Config p_config, Action<Type> p_callback)
        {
            // An array of generic arguments, so it can be passed directly as the interface list of
            // the new type.
            var v_tipoRegistro = p_tipoResultado.GetGenericArguments();
            var v_elemento = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Item", TypeAttributes.Sealed, typeof(Object), v_tipoRegistro, p_callback);
            var v_propiedades = v_tipoRegistro.SelectMany(p_tipoElemento => p_tipoElemento.GetProperties()).ToArray();
            // Field names are the property name with a leading underscore, e.g. Nombre is stored
            // in _Nombre.
            var v_campos = v_propiedades.Select(p_propiedad => v_elemento.DefinirCampo("_" + p_propiedad.Name, p_propiedad.PropertyType, FieldAttributes.Private)).ToArray();
            // The constructor's parameter p_indice+1 goes to field p_indice, skipping slot 0
            // (this). For properties Id and Nombre, argument 1 fills _Id and argument 2 fills
            // _Nombre, so callers must pass values in GetProperties order.
            v_elemento.Insertar(
                new Constructor(MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.HasThis, v_elemento.builder, v_propiedades.Select(p_propiedad => p_propiedad.PropertyType).ToArray(),
                     p_this => Sentencia.Nop().Luego(v_campos.Select((p_campo, p_indice) => new { Parametro = Expresion.Parametro(p_indice + 1, p_campo.Nombre, p_campo.Tipo, Direccion.Entrada), Campo = Expresion.Campo(p_this, p_campo)}).Select(p_par => Sentencia.Asignacion(p_par.Campo, p_par.Parametro))).Luego(Sentencia.Return()))
                );
            // Each getter is named get_ plus the property name and is virtual and final, so it can
            // implement the interface property of the same name and type.
            v_elemento.Insertar(
                v_propiedades.Zip(v_campos, (p_info, p_campo) => new {Nombre= p_info.Name, Campo= p_campo})
                             .Select(p_par => new Propiedad(p_par.Nombre, System.Reflection.PropertyAttributes.None, new Metodo("get_" + p_par.Nombre,
                                                                                                              MethodAttributes.Public 
                                                                                                            | MethodAttributes.Final
                                                                                                            | MethodAttributes.HideBySig
                                                                                                            | MethodAttributes.NewSlot
                                                                                                            | MethodAttributes.Virtual
                                                                                                            | MethodAttributes.SpecialName,
                                                                                                              p_par.Campo.Tipo, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return(Expresion.Campo(p_this, p_par.Campo))))));
        }

        /// <summary>
        /// Builds the same element-and-enumerator pair as CrearMetodoEnumerable, but the enumerator
        /// runs the SQL text held in the second argument instead of a stored procedure. The type
        /// names, collectible assembly and callback chain follow the same scheme.
        /// </summary>
        static MetodoDinamico CrearMetodoEnumerableSql(IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Funcion.Config p_config)
        {
            // The second parameter supplies the SQL text, so at least the transaction and that
            // text are needed; anything after them becomes a query parameter.
            if (p_parametros.Length < 2)
                throw new InvalidOperationException("No puede crearse función si no tiene al menos los parámetros transacción y sql de tipo IDbTransaction y string respectivamente");
            // Only used for trace lines; a delegate type Consulta logs as "Consulta_Sql".
            var v_nombreFuncion = String.Format("{0}_Sql", p_tipoDelegado.Name);
            var v_ensamblado = new Ensamblado(p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
            var v_modulo = v_ensamblado.DefinirModulo(p_tipoDelegado.Name + "_Modulo");
            MetodoDinamico v_metodoDinamico = null;
            // Same nesting as the stored-procedure version: element type first, then an enumerator
            // using it, and finally the delegate body using the enumerator type.
            CrearTipoElemento(v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento => 
                CrearTipoEnumeradorSql(p_tipos, v_modulo, v_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, p_tipoEnumerador => 
                    {
                        var v_parametroTransaccion = new ParametroTransaccion();
                        // Gives the transaction followed by every later argument, the SQL text
                        // included, so the enumerator stores the SQL in its second field.
                        var v_parametros = Enumerable.Empty<IParametro>()
                                                    .DefaultIfEmpty(v_parametroTransaccion)
                                                    .Concat(p_especificacionMetodo.GetParameters()
                                                                                    .Skip(1)
                                                                                    .Select(p_info => Expresion.Parametro(p_info)))
                                                    .ToArray();
                       // As in the stored-procedure path, the delegate only builds the enumerator;
                       // the SQL runs on the first MoveNext.
                       v_metodoDinamico = new MetodoDinamico(p_especificacionMetodo, p_this => Sentencia.Return(Expresion.Instancia(p_tipoEnumerador, v_parametros)));
                    })
                )
                ;
            // Emits the module's types; v_metodoDinamico is only set by the callback above.
            v_ensamblado.Generar();
            return v_metodoDinamico;
        }

        /// <summary>
        /// Variant of CrearTipoEnumerador for SQL text. The SQL reader comes straight from
        /// ExecuteReader, so there is no ref-cursor field, and Dispose frees only the reader and
        /// the command.
        /// </summary>
        private static void CrearTipoEnumeradorSql(System.Collections.Generic.IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion, Type p_tipoDelegado, 
                ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Funcion.Config p_config, Action<Type> p_callback)
        {
            var v_tipoEnumeradorGenerico = typeof(System.Collections.Generic.IEnumerator<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
            var v_tipoEnumerableGenerico = typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(p_tipoResultado.GetGenericArguments());
            var v_interfaces = new[] { v_tipoEnumeradorGenerico, typeof(System.Collections.IEnumerator), v_tipoEnumerableGenerico, typeof(System.Collections.IEnumerable), typeof(IDisposable) };
            var v_enumerador = p_modulo.DefinirTipo(p_tipoDelegado.Name + "_Enumerador", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass, typeof(object), v_interfaces, p_callback);
            // Field 0 holds the transaction and field 1 the SQL text; the MoveNext code reads them
            // by those indexes.
            var v_campos = p_parametros.Select(p_parametro => v_enumerador.DefinirCampo(p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private)).ToArray();
            // Same state rule as the stored-procedure enumerator: 0 before the query runs, 1
            // after.
            var v_estado = v_enumerador.DefinirCampo("estado_", typeof(int), FieldAttributes.Private);
            var v_tipoRegistro = p_tipoResultado.GetGenericArguments()[0];
            var v_current = v_enumerador.DefinirCampo("current_", v_tipoRegistro, FieldAttributes.Private);
            var v_comando = v_enumerador.DefinirCampo("command_", typeof(IDbCommand), FieldAttributes.Private);
            var v_dataReader = v_enumerador.DefinirCampo("dataReader_", typeof(IDataReader), FieldAttributes.Private);
            // Copies argument Position+1 into each field and sets the state to 0, with current,
            // command and reader set to null.
            var v_constructor = new Constructor(
                    MethodAttributes.Public | MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder, p_parametros.Select(p_parametro => p_parametro.ParameterType).ToArray(),
                    p_this => Sentencia.Nop()
                                .Luego(p_parametros.Zip(v_campos, (p_parametro, p_campo) => Sentencia.Asignacion(Expresion.Campo(p_this, p_campo), Expresion.Parametro(p_parametro, p_parametro.Position + 1))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_estado), Expresion.Entero(0)))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_current), Expresion.Nulo))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                .Luego(Sentencia.Return()));
            v_enumerador.Insertar(v_constructor);
            // Non-generic Current mapped explicitly onto IEnumerator.Current, returning the
            // current record.
            v_enumerador.Insertar(
                    new Propiedad("Current", System.Reflection.PropertyAttributes.None, new Metodo("get_Current",
                                                                                 MethodAttributes.Private 
                                                                               | MethodAttributes.Final 
                                                                               | MethodAttributes.HideBySig 
                                                                               | MethodAttributes.NewSlot 
                                                                               | MethodAttributes.Virtual 
                                                                               | MethodAttributes.SpecialName,
                                                                                 typeof(object), DefinicionParametroMetodo.ParametrosVacios, p_this => 
                                                                                               Sentencia.Return(Expresion.Campo(p_this, v_current))))
                                .Sobrecarga(typeof(System.Collections.IEnumerator).GetProperty("Current").GetGetMethod()));
            // Reset throws NotSupportedException, the same as in the stored-procedure enumerator.
            v_enumerador.Insertar(new Metodo("Reset",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(void),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(Sentencia.Throw(Expresion.Instancia(typeof(NotSupportedException))), Sentencia.Return())));
            // Generic Current for IEnumerator<T>, reading the same field as the object getter.
            v_enumerador.Insertar(
                    new Propiedad("Current", System.Reflection.PropertyAttributes.None, new Metodo("get_Current", 
                                                                                 MethodAttributes.Private 
                                                                               | MethodAttributes.Final 
                                                                               | MethodAttributes.HideBySig 
                                                                               | MethodAttributes.NewSlot 
                                                                               | MethodAttributes.Virtual 
                                                                               | MethodAttributes.SpecialName,
                                                                                 v_tipoRegistro, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return(Expresion.Campo(p_this, v_current))))
                                .Sobrecarga(v_tipoEnumeradorGenerico.GetProperty("Current").GetGetMethod()));
            // Emits the SQL MoveNext; unlike the stored-procedure version it receives no
            // configuration and takes no ref-cursor field.
            CrearMetodo__IEnumerator_MoveNextSql(p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader);
            // Only the typed GetEnumerator works; this non-generic one throws
            // NotSupportedException.
            v_enumerador.Insertar(new Metodo("GetEnumerator",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(System.Collections.IEnumerator),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(Sentencia.Throw(Expresion.Instancia(typeof(NotSupportedException))), Sentencia.Return())));
            // Returns a new enumerator from the stored fields in state 0, so every foreach reruns
            // the SQL.
            v_enumerador.Insertar(new Metodo("GetEnumerator",
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  v_tipoEnumeradorGenerico,
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Return(Expresion.Instancia(v_constructor, v_campos.Select(p_campo => Expresion.Campo(p_this, p_campo)).ToArray())))
                                .Sobrecarga(v_tipoEnumerableGenerico.GetMethod("GetEnumerator")));
            // Disposes the reader before the command, skipping null fields and clearing them
            // afterwards, then writes the closing trace line.
            v_enumerador.Insertar(new Metodo("Dispose", 
                                                 (  MethodAttributes.Public 
                                                  | MethodAttributes.Final
                                                  | MethodAttributes.HideBySig 
                                                  | MethodAttributes.NewSlot 
                                                  | MethodAttributes.Virtual),
                                                  typeof(void),
                                                  DefinicionParametroMetodo.ParametrosVacios,
                                                  p_this => Sentencia.Luego(
                                                      Sentencia.Luego(
                                                      Sentencia.Luego(
                                                      Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                                              , Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_dataReader), "Dispose", typeof(IDisposable))
                                                                              , Sentencia.Asignacion(Expresion.Campo(p_this, v_dataReader), Expresion.Nulo))
                                                      )
                                                      , Sentencia.Si(Expresion.No(Expresion.Igual(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                                              , Sentencia.Luego(Sentencia.Llamada(Expresion.Campo(p_this, v_comando), "Dispose", typeof(IDisposable))
                                                                              , Sentencia.Asignacion(Expresion.Campo(p_this, v_comando), Expresion.Nulo))
                                                      )
                                                      )
                                                      , Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("<<< {0}()", p_nombreFuncion)))
                                                      )
                                                      , Sentencia.Return()
                                                      )
                                                  ));
        }

        /// <summary>
        /// Emits MoveNext for the SQL enumerator. On the first call it builds a text command from
        /// the stored SQL and adds the parameters after it with their names, then runs
        /// ExecuteReader. Every call reads one row and either builds the element from the column
        /// values or passes it the reader itself.
        /// </summary>
        private static void CrearMetodo__IEnumerator_MoveNextSql(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, Type p_tipoResultado,
                                                      ParameterInfo[] p_parametros, Type p_tipoElemento, Tipo p_enumerador, Campo[] p_campos,
                                                      Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader)
        {
            var v_comando = new Variable(typeof(IDbCommand));
            var v_transaccion = new Variable(typeof(IDbTransaction));
            var v_sql = new Variable(typeof(string));
            var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
            var v_crono = new Variable(typeof(Stopwatch));
            // The same property order rule applies: column i feeds property i.
            var v_propiedades = p_tipoResultado.GetGenericArguments().SelectMany(p_interfazElemento => p_interfazElemento.GetProperties()).ToArray();
            var v_dataReader = new Variable(typeof(IDataReader));
            // Starts at the SQL parameter, since only the transaction is skipped; the Skip(1) in
            // the body then drops the SQL entry, so only real query parameters are bound.
            var v_parametros = p_parametros.Skip(1)
                                           .Zip(p_campos.Skip(1),
                                                (p_parametro, p_campo) =>
                                                        new  { Parametro = p_parametro, Campo = p_campo,
                                                               ParametroBd = new Variable(typeof(IDataParameter)), Descriptor = ObtenerDescriptor(p_tipos, p_parametro.ParameterType) })
                                           .ToArray();
            // Holds Read's result for the false return when no row is left.
            var v_resultado = new Variable(typeof(bool));
            p_enumerador.Insertar(
                    new Metodo("MoveNext", 
                                     (  MethodAttributes.Public 
                                      | MethodAttributes.Final
                                      | MethodAttributes.HideBySig 
                                      | MethodAttributes.NewSlot 
                                      | MethodAttributes.Virtual),
                                      typeof(bool),
                                      DefinicionParametroMetodo.ParametrosVacios, 
                                      p_this =>
                    {
                        // Takes the transaction and SQL text from fields 0 and 1 and builds a
                        // CommandType.Text command on the transaction's connection. Each query
                        // parameter gets its Invoke parameter name as ParameterName, descriptor
                        // setup and converted Value. ConvertNamedParametersToPositionalParameters
                        // is then applied to the command before it is stored. The call trace lists
                        // the SQL text and every parameter value. ExecuteReader then opens the
                        // reader and the header trace is written unconditionally. The state
                        // becomes 1 only after all of this has succeeded.
                        var v_primeraLlamada = Sentencia.LuegoSi(
                                Sentencia.LuegoSi(
                                    Sentencia.Asignacion(v_transaccion, Expresion.Campo(p_this, p_campos[0]))
                                             .Luego(Sentencia.Asignacion(v_sql, Expresion.Campo(p_this, p_campos[1])))
                                             .Luego(Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection))))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction))))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.Text)))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), v_sql))
                                             .Luego(Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand))))
                                             .Luego(v_parametros.Skip(1).Select(p_parametro => Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand)))
                                                                                                              .Luego(Sentencia.Llamada(v_coleccionParametros, "Add", typeof(System.Collections.IList), p_parametro.ParametroBd))
                                                                                                              .Luego(Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "ParameterName", typeof(IDataParameter)), Expresion.Texto(p_parametro.Parametro.Name)))
                                                                                                              .Luego(DescriptorTipo.InicializacionParametroBd(p_parametro.Descriptor, p_parametro.ParametroBd, p_parametro.Parametro))
                                                                                                              .Luego(Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(Expresion.Campo(p_this, p_parametro.Campo))))))
                                             .Luego(Sentencia.Llamada("ConvertNamedParametersToPositionalParameters", typeof(OleDbCommandExtensions), v_comando))
                                             .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_comando), v_comando))
                                  , p_parametros.Skip(1).Any()
                                  , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format(">>> {0}({1})", p_nombreFuncion, p_parametros.Skip(1).Select((parameterInfo, index) => parameterInfo.IsDefined(typeof(OutAttribute), false) ? parameterInfo.Name : String.Format(ObtenerDescriptor(p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index.ToString() + "}")).Aggregate((a,b) => a + ", " + b))), Expresion.Array<Object>(p_campos.Skip(1).Select(p_campo => Expresion.ComoReferencia(Expresion.Campo(p_this, p_campo))).ToArray()))))
                              , !p_parametros.Skip(1).Any()
                              , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format(">>> {0}()", p_nombreFuncion))))
                                .Luego(Sentencia.Asignacion(v_dataReader, Expresion.Llamada(v_comando, "ExecuteReader", typeof(IDbCommand))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_dataReader), v_dataReader))
                                .Luego(Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch))))
                                .Luego(Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => propertyInfo.Name).Aggregate((a,b) => a + "\t" + b)))))
                                .Luego(Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => new String('-', propertyInfo.Name.Length)).Aggregate((a,b) => a + "\t" + b)))))
                                .Luego(Sentencia.Asignacion(Expresion.Campo(p_this, p_estado), Expresion.Entero(1)));
                        // Runs the first-call block in state 0 and otherwise reloads the command
                        // and reader locals from the fields. It then reads one row, and returns
                        // false when Read reports no more rows. Exceptions from Read are not
                        // wrapped here, unlike the stored-procedure version.
                        var v_lectura = Sentencia.Luego(
                                Sentencia.Luego(
                                    Sentencia.Si(Expresion.Igual(Expresion.Campo(p_this, p_estado), Expresion.Entero(0))
                                               , v_primeraLlamada
                                               , Sentencia.Luego(Sentencia.Asignacion(v_comando, Expresion.Campo(p_this, p_comando))
                                                               , Sentencia.Asignacion(v_dataReader, Expresion.Campo(p_this, p_dataReader))))
                                  , Sentencia.Asignacion(v_resultado, Expresion.Llamada(Expresion.Campo(p_this, p_dataReader), "Read", typeof(IDataReader))))
                              , Sentencia.Si(Expresion.No(v_resultado), Sentencia.Return(Expresion.Entero(0))));
                        // Always traces the row's raw values, then builds the current element. For
                        // the IProxyDataRecord element type the reader itself is passed to the
                        // element constructor. For any other type each column is converted through
                        // its property's descriptor first. Exactly one of the two branches
                        // applies, because the conditions are complements.
                        return Sentencia.LuegoSi(
                                Sentencia.LuegoSi(
                                    v_lectura.Luego(Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format("    {0}", v_propiedades.Select((propertyInfo, index) => "{" + index.ToString() + "}").Aggregate((a,b) => a + "\t" + b))), Expresion.Array<Object>(v_propiedades.Select((p_propiedad, p_indice) => Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_indice))).ToArray()))))
                                  , p_tipoResultado != typeof(System.Collections.Generic.IEnumerable<Funcion.IProxyDataRecord>)
                                  , () =>
                                    {
                                        // Descriptors are looked up only in the non-proxy branch,
                                        // so proxy records don't need descriptors for their
                                        // property types.
                                        var v_propiedadesBd = v_propiedades.Select((p_propiedad, p_indice) => new {Descriptor= ObtenerDescriptor(p_tipos, p_propiedad.PropertyType), Posicion= p_indice}).ToArray();
                                        // Column p_propiedad.Posicion is read with get_Item and
                                        // converted with ComoValorNet, producing constructor
                                        // arguments in property order.
                                        return Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_propiedadesBd.Select(p_propiedad => Expresion.ComoValorNet(Expresion.Llamada(v_dataReader, "get_Item", typeof(IDataRecord), Expresion.Entero(p_propiedad.Posicion)), p_propiedad.Descriptor)).ToArray()));
                                    })
                              , p_tipoResultado == typeof(System.Collections.Generic.IEnumerable<Funcion.IProxyDataRecord>)
                              , () => Sentencia.Asignacion(Expresion.Campo(p_this, p_current), Expresion.Instancia(p_tipoElemento, v_dataReader)))
                                .Luego(Sentencia.Return(Expresion.Entero(1)));
                    }));
        }

        // MÉTODOS NO QUERY

        static MetodoDinamico CrearMetodoNonQuery(IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, MethodInfo p_metodo,
                                                  ParameterInfo[] p_parametros, Funcion.Config p_config)
        {
            // Stands for the transaction argument; its Connection is used to create and bind the
            // command.
            var v_transaccion = new ParametroTransaccion();
            // One entry per Invoke parameter after the transaction, each holding the parameter
            // expression, an IDataParameter local and the descriptor for its type (by-ref
            // unwrapped).
            var v_parametros = p_parametros.Skip(1) // saltamos el parámetro transacción
                                           .Select(p_parametro => new {Parametro= Expresion.Parametro(p_parametro), ParametroBd= new Variable(typeof(IDataParameter)), Descriptor= ObtenerDescriptor(p_tipos, p_parametro.ParameterType)})
                                           .ToArray();
            // Deferred LINQ query listing out and in/out parameters; it is enumerated several
            // times while building the body, and each time gives the same entries from the fixed
            // array.
            var v_parametrosDeSalida = v_parametros.Where(p_parametro => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida);
            Variable v_resultado = null;
            IDescriptorTipo v_descriptorResultado = null;
            Variable v_parametroResultado = null;
            // Only non-void methods get a result local, a return-value parameter and its
            // descriptor; for void methods all three stay null and are never used.
            if (!p_metodo.ReturnType.Equals(typeof(void)))
            {
                v_descriptorResultado = ObtenerDescriptor(p_tipos, p_metodo.ReturnType);
                v_resultado = new Variable(p_metodo.ReturnType);
                v_parametroResultado = new Variable(typeof(IDataParameter));
            }
            var v_comando = new Variable(typeof(IDbCommand));
            var v_coleccionParametros = new Variable(typeof(IDataParameterCollection));
            var v_crono = new Variable(typeof(Stopwatch));
            // Builds the body of the non-query method. The emitted code creates the command, runs
            // the procedure inside an exception handler, disposes the command, then writes out
            // parameters, the result and the elapsed time to the trace.
            Func<Dalrazo.Bd.Expresiones.This, ISentencia> v_generador = 
                    p_this =>
                    {
                        // Binds the command to the transaction as a stored-procedure call named
                        // after the function. For non-void methods a ReturnValue parameter is
                        // added first, then every other parameter with its name, descriptor setup
                        // and direction. Values are set only for input and in/out parameters.
                        // ExecuteNonQuery runs inside a handler that traces the exception type,
                        // message and stack trace, then rethrows. After it succeeds, out and
                        // in/out parameters are assigned from their database values, and the
                        // return value is converted last.
                        var v_ejecucion = Sentencia.LuegoSi(
                                Sentencia.LuegoSi(
                                    Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Connection", typeof(IDbCommand)), Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "Transaction", typeof(IDbCommand)), v_transaccion))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandType", typeof(IDbCommand)), Expresion.Entero((int)CommandType.StoredProcedure)))
                                             .Luego(Sentencia.Asignacion(Expresion.Propiedad(v_comando, "CommandText", typeof(IDbCommand)), Expresion.Texto(p_nombreFuncion)))
                                             .Luego(Sentencia.Asignacion(v_coleccionParametros, Expresion.Propiedad(v_comando, "Parameters", typeof(IDbCommand))))
                                  , !p_metodo.ReturnType.Equals(typeof(void))
                                  , () => Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Asignacion(v_parametroResultado, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand)))
                                                                                        , Sentencia.Llamada(v_coleccionParametros, "Add", typeof(System.Collections.IList), v_parametroResultado))
                                                                        , DescriptorTipo.InicializacionParametroBd(v_descriptorResultado, v_parametroResultado, p_metodo.ReturnParameter))
                                                        , Sentencia.Asignacion(Expresion.Propiedad(v_parametroResultado, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ParameterDirection.ReturnValue))))
                                    .Luego(v_parametros.Select(p_parametro =>
                                                Sentencia.LuegoSi(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Luego(Sentencia.Asignacion(p_parametro.ParametroBd, Expresion.Llamada(v_comando, "CreateParameter", typeof(IDbCommand)))
                                                                                                                                , Sentencia.Llamada(v_coleccionParametros, "Add", typeof(System.Collections.IList), p_parametro.ParametroBd))
                                                                                                                , Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "ParameterName", typeof(IDataParameter)), Expresion.Texto(p_parametro.Parametro.Nombre)))
                                                                                                , p_parametro.Descriptor.InicializacionParametroBd(p_parametro.ParametroBd, p_parametro.Parametro))
                                                                                , Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Direction", typeof(IDataParameter)), Expresion.Entero((int)ObtenerDireccionParametroBd(p_parametro.Parametro))))
                                                                , p_parametro.Parametro.DeEntrada || p_parametro.Parametro.DeEntradaSalida
                                                                , () => Sentencia.Asignacion(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor.ComoValorBd(p_parametro.Parametro)))).ToArray())
                                    .Luego(Sentencia.Try(Sentencia.Llamada(v_comando, "ExecuteNonQuery", typeof(IDbCommand))
                                                       , Sentencia.Catch<Exception>(
                                                           p_excepcion => Sentencia.Luego(Sentencia.Luego(Sentencia.Llamada("WriteLine", typeof(Trace),
                                                                                                                            Expresion.Llamada("Format", typeof(string), Expresion.Texto(String.Format("Error {{0}} al ejecutar {0}:\n{{1}}\n{{2}}", p_nombreFuncion)),
                                                                                                                                              Expresion.Llamada(p_excepcion, "GetType", typeof(Object)),
                                                                                                                                              Expresion.Propiedad(p_excepcion, "Message", typeof(Exception)),
                                                                                                                                              Expresion.Propiedad(p_excepcion, "StackTrace", typeof(Exception))))
                                                                                                        , Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format("!!! {0}()", p_nombreFuncion))))
                                                                                        , Sentencia.Rethrow()))))
                                    .Luego(v_parametrosDeSalida.Select(p_parametro => Sentencia.Asignacion(p_parametro.Parametro, Expresion.ComoValorNet(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor))))
                              , !p_metodo.ReturnType.Equals(typeof(void))
                              , () => Sentencia.Asignacion(v_resultado, Expresion.ComoValorNet(Expresion.Propiedad(v_parametroResultado, "Value", typeof(IDataParameter)), v_descriptorResultado)));
                        // Traces the call, e.g. ">>> P({0}, b:={1}, c)" with the input values and
                        // null for pure out parameters. The command is created from the
                        // transaction's connection and run through v_ejecucion. On any exception
                        // it is disposed and set to null before rethrowing, and on success it is
                        // disposed afterwards. Then the stopwatch stops, each output value is
                        // traced, and the closing line shows the result (if any) and the elapsed
                        // time. The result local is returned.
                        return Sentencia.LuegoSi(
                                Sentencia.LuegoSi(
                                    Sentencia.LuegoSi(
                                        Sentencia.LuegoSi(Sentencia.Nop()
                                                        , v_parametros.Any()
                                                        , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format(">>> {0}({1})", p_nombreFuncion, v_parametros.Select((p_parametro, p_indice) => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida ? p_parametro.Parametro.Nombre + (p_parametro.Parametro.DeEntradaSalida ? ":=" + String.Format(p_parametro.Descriptor.FormatoLiteral, "{" + p_indice.ToString() + "}") : "") : String.Format(p_parametro.Descriptor.FormatoLiteral, "{" + p_indice.ToString() + "}")).Aggregate((a,b) => a + ", " + b))), Expresion.Array<Object>(v_parametros.Select(p_parametro => !p_parametro.Parametro.DeEntrada && !p_parametro.Parametro.DeEntradaSalida ? (IExpresion)Expresion.Nulo : p_parametro.Descriptor.ComoValorBd(p_parametro.Parametro)).ToArray()))))
                                      , !v_parametros.Any()
                                      , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Texto(String.Format(">>> {0}()", p_nombreFuncion))))
                                        .Luego(Sentencia.Asignacion(v_crono, Expresion.Llamada("StartNew", typeof(Stopwatch))))
                                        .Luego(Sentencia.Asignacion(v_comando, Expresion.Llamada(Expresion.Propiedad(v_transaccion, "Connection", typeof(IDbTransaction)), "CreateCommand", typeof(IDbConnection))))
                                        .Luego(Sentencia.Try(Sentencia.Luego(v_ejecucion
                                                                           , Sentencia.Catch<Exception>(
                                                                               p_excepcion => Sentencia.Luego(Sentencia.Luego(Sentencia.Llamada(v_comando, "Dispose", typeof(IDisposable))
                                                                                                                            , Sentencia.Asignacion(v_comando, Expresion.Nulo))
                                                                                                            , Sentencia.Rethrow())))))
                                        .Luego(Sentencia.Llamada(v_comando, "Dispose", typeof(IDisposable)))
                                        .Luego(Sentencia.Asignacion(v_comando, Expresion.Nulo))
                                        .Luego(Sentencia.Llamada(v_crono, "Stop", typeof(Stopwatch)))
                                        .Luego(v_parametrosDeSalida.Select(p_parametro => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format("    {0} = {1}", p_parametro.Parametro.Nombre, String.Format(p_parametro.Descriptor.FormatoLiteral, "{0}"))), Expresion.Array<Object>(Expresion.ComoReferencia(Expresion.ComoValorNet(Expresion.Propiedad(p_parametro.ParametroBd, "Value", typeof(IDataParameter)), p_parametro.Descriptor)))))))
                                  , !p_metodo.ReturnType.Equals(typeof(void))
                                  , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Propiedad("InvariantCulture", typeof(CultureInfo)), Expresion.Texto(String.Format("<<< {0}() = {1}   // Tiempo transcurrido: {{1}}", p_nombreFuncion, String.Format(v_descriptorResultado.FormatoLiteral, "{0}"))), Expresion.Array<Object>(Expresion.ComoReferencia(Expresion.ComoValorNet(Expresion.Propiedad(v_parametroResultado, "Value", typeof(IDataParameter)), v_descriptorResultado)), Expresion.ComoReferencia(Expresion.Propiedad(v_crono, "Elapsed", typeof(Stopwatch)))))))
                              , p_metodo.ReturnType.Equals(typeof(void))
                              , () => Sentencia.Llamada("WriteLine", typeof(Trace), Expresion.Llamada("Format", typeof(string), Expresion.Texto(String.Format("<<< {0}()   // Tiempo transcurrido: {{0}}", p_nombreFuncion)), Expresion.ComoReferencia(Expresion.Propiedad(v_crono, "Elapsed", typeof(Stopwatch))))))
                                .Luego(Sentencia.Return(v_resultado));
                    };
            // The generator is stored, not run; MetodoDinamico invokes it with the emitted
            // method's this when it builds the body.
            return new MetodoDinamico(p_metodo, v_generador);
        }

        /// <summary>
        /// Maps the parameter's direction flags to ADO.NET directions: input only gives Input and
        /// output only gives Output. Both flags, or any other value, give InputOutput.
        /// </summary>
        static ParameterDirection ObtenerDireccionParametroBd(IParametro p_parametro)
        {
            switch (p_parametro.Direccion)
            {
                case Direccion.Entrada:
                    return ParameterDirection.Input;
                case Direccion.Salida:
                    return ParameterDirection.Output;
                // Entrada | Salida shares the default branch, so any unexpected flag combination
                // is treated as InputOutput.
                case Direccion.Entrada | Direccion.Salida:
                default:
                    return ParameterDirection.InputOutput;
            }
        }
    }
}
