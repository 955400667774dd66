/*
 * Builds delegates at run time that call a database through an IDbTransaction's connection,
 * working from a delegate type's Invoke signature. When Invoke returns IEnumerable<T>, it emits a
 * collectible assembly with two classes: an item class implementing T, and an enumerator class
 * that opens a data reader on its first MoveNext and turns each row into an item. Any other result
 * type from Crear gets a method that runs a stored procedure with ExecuteNonQuery and copies
 * output and return values back. CrearSql runs command text taken from the delegate's second
 * parameter, and its parameter names come from a second delegate. In each path the first delegate
 * parameter is not sent as a command parameter. Every other parameter is set up and converted
 * through the IDescriptorTipo registered for its type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Dalrazo.Bd.Expresiones;
using Dalrazo.Bd.OracleClient;
using Dalrazo.Bd.Sentencias;
using Funcion;
using static Dalrazo.Bd.Expresiones.Expresion;

namespace Dalrazo.Bd.OleDb {
  /// <summary>
  /// Holds no fields. Each method works only from its arguments, and the two public members hand
  /// out closures over the descriptor table they were given.
  /// </summary>
  internal static class FactoriaMetodosOleDb {
    /// <summary>
    /// Nothing is cached. Each call of the returned function runs Crear again, so every enumerable
    /// result emits a fresh collectible assembly.
    /// </summary>
    public static Func<Type, Config, Delegate> CrearFactoria (IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion) => (p_tipoDelegado, p_config) => Crear (p_tipos, p_tipoDelegado, p_config, p_tipoConexion);

    /// <summary>
    /// Builds one delegate of type p_tipoDelegado. It takes Invoke's signature, settles the
    /// database function name, and chooses between the reader-based enumerable path and the
    /// ExecuteNonQuery path.
    /// </summary>
    static Delegate Crear (IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipoDelegado, Config p_config, string p_tipoConexion) {
      // Invoke carries the delegate's parameter list and return type. Everything generated below
      // follows its signature.
      var v_especificacionMetodo = p_tipoDelegado.GetMethod ("Invoke");
      // A NombreAttribute declared directly on the delegate type (inherited ones are not looked
      // at) gives the procedure name. Without one, the delegate type's own name is used, so a
      // delegate named ObtenerClientes calls a procedure ObtenerClientes. SingleOrDefault throws
      // if more than one such attribute is found.
      var v_nombreFuncion = p_tipoDelegado.GetCustomAttributes (typeof (NombreAttribute), false).SingleOrDefault () is NombreAttribute v_atributo ? v_atributo.Nombre : p_tipoDelegado.Name;

      var v_tipoResultado = v_especificacionMetodo.ReturnType;
      var v_parametros = v_especificacionMetodo.GetParameters ();

      MetodoDinamico v_metodoDinamico;
      // The test only matches a return type that is exactly IEnumerable<T>. A return type of
      // List<T>, an array, or void takes the non-query path instead.
      if (v_tipoResultado.IsGenericType && (v_tipoResultado.GetGenericTypeDefinition () == typeof (IEnumerable <>)))
        v_metodoDinamico = CrearMetodoEnumerable (p_tipos, v_nombreFuncion, p_tipoDelegado, v_especificacionMetodo, v_tipoResultado, v_parametros, p_config);
      else
        v_metodoDinamico = CrearMetodoNonQuery (p_tipos, v_nombreFuncion, v_especificacionMetodo, v_parametros, p_config);

      // The dynamic method is turned into an instance of the requested delegate type. This is the
      // only place it leaves this class.
      return v_metodoDinamico.GenerarDelegado (p_tipoDelegado);
    }

    /// <summary>
    /// Like CrearFactoria, but the returned function also takes the delegate whose parameter names
    /// become the SQL parameter names.
    /// </summary>
    public static Func<Delegate, Type, Config, Delegate> CrearFactoriaSql (IDictionary<Type, IDescriptorTipo> p_tipos, string p_tipoConexion) => (p_sql, p_tipoDelegado, p_config) => CrearSql (p_tipos, p_sql, p_tipoDelegado, p_config, p_tipoConexion);

    /// <summary>
    /// The SQL-text counterpart of Crear. The function name is derived later in
    /// CrearMetodoEnumerableSql from the delegate type name, and NombreAttribute is not read here.
    /// </summary>
    static Delegate CrearSql (IDictionary<Type, IDescriptorTipo> p_tipos, Delegate p_sql, Type p_tipoDelegado, Config p_config, string p_tipoConexion) {
      var v_especificacionMetodo = p_tipoDelegado.GetMethod ("Invoke");
      var v_tipoResultado = v_especificacionMetodo.ReturnType;
      var v_parametros = v_especificacionMetodo.GetParameters ();

      MetodoDinamico v_metodoDinamico;
      if (v_tipoResultado.IsGenericType && (v_tipoResultado.GetGenericTypeDefinition () == typeof (IEnumerable <>)))
        v_metodoDinamico = CrearMetodoEnumerableSql (p_tipos, p_sql, p_tipoDelegado, v_especificacionMetodo, v_tipoResultado, v_parametros, p_config);
      else
        throw new NotImplementedException ();

      return v_metodoDinamico.GenerarDelegado (p_tipoDelegado);
    }

    /// <summary>
    /// Looks up the descriptor that converts and formats values of p_tipo. A type that is not
    /// registered in p_tipos makes the dictionary indexer throw.
    /// </summary>
    static IDescriptorTipo ObtenerDescriptor (IDictionary<Type, IDescriptorTipo> p_tipos, Type p_tipo) {
      // Parameters declared ref or out report a by-ref type such as Int32&, which is never a key.
      // Stripping it lets ref int and out int share the int descriptor.
      if (p_tipo.IsByRef) p_tipo = p_tipo.GetElementType ();
      return p_tipos[p_tipo];
    }

    /// <summary>
    /// Emits the item and enumerator classes for a stored procedure that returns rows. It then
    /// builds a dynamic method whose body only constructs the enumerator from the call's arguments.
    /// No database work happens until the enumerator is iterated.
    /// </summary>
    static MetodoDinamico CrearMetodoEnumerable (IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion,
      Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Config p_config) {

      // RunAndCollect lets the emitted assembly be unloaded once nothing references it. Because
      // each call has its own assembly, the _Item and _Enumerador names taken from the delegate
      // name do not collide between calls.
      var v_ensamblado = new Ensamblado (p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
      var v_modulo = v_ensamblado.DefinirModulo (p_tipoDelegado.Name + "_Modulo");

      // Stays null until the innermost callback assigns it, so the value returned below depends on
      // the callbacks having run by the time Generar returns.
      MetodoDinamico v_metodoDinamico = null;
      // The item type is created first and handed to the enumerator builder, because MoveNext must
      // construct items. The enumerator type is then handed to the last callback, which builds the
      // delegate body.
      CrearTipoElemento (v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento =>
      CrearTipoEnumerador (p_tipos, v_modulo, p_nombreFuncion, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_config, p_tipoEnumerador => {

        var v_parametroTransaccion = new ParametroTransaccion ();
        // Invoke's first parameter is the transaction, so it is skipped here and stood in for by
        // ParametroTransaccion. The remaining parameters are passed through unchanged.
        var v_parametrosFuncion = p_especificacionMetodo.GetParameters ().Skip (1).Select (p_info => Expresion.Parametro (p_info)).ToArray ();
        // DefaultIfEmpty on an empty sequence yields just the transaction parameter, which the
        // function parameters are appended to. For Invoke(IDbTransaction t, int a, string b) the
        // list is [transaction, a, b], matching the enumerator constructor's field order.
        var v_parametros = Enumerable.Empty <IParametro> ().DefaultIfEmpty (v_parametroTransaccion).Concat (v_parametrosFuncion).ToArray ();
        // The generated method returns the enumerator object itself. Callers see it as the
        // IEnumerable<T>, and foreach then asks it for a fresh enumerator.
        v_metodoDinamico = new MetodoDinamico (p_especificacionMetodo, p_this =>
          Sentencia.Return (Instancia (p_tipoEnumerador, v_parametros))
        );

      }));

      // Finishes the dynamic assembly. The returned MetodoDinamico refers to the enumerator type
      // built inside it.
      v_ensamblado.Generar ();
      return v_metodoDinamico;
    }

    /// <summary>
    /// Defines the enumerator class. It stores every delegate argument in a field and keeps a state
    /// flag, the current item, the open command and the open reader. It implements both generic and
    /// non-generic enumeration plus IDisposable, with MoveNext supplied by
    /// CrearMetodo__IEnumerator_MoveNext.
    /// </summary>
    static void CrearTipoEnumerador (IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion,
      Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Config p_config, Action <Type> p_callback) {

      // Both interfaces are closed over the same element type T taken from the result type, so
      // IEnumerable<T> hands out IEnumerator<T>.
      var v_tipoEnumerator = typeof (IEnumerator <>).MakeGenericType (p_tipoResultado.GetGenericArguments ());
      var v_tipoEnumerable = typeof (IEnumerable <>).MakeGenericType (p_tipoResultado.GetGenericArguments ());
      var v_interfaz = new Type [] {
        v_tipoEnumerator,
        typeof (System.Collections.IEnumerator),
        v_tipoEnumerable,
        typeof (System.Collections.IEnumerable),
        typeof (IDisposable)
      };

      // The class is its own IEnumerable and IEnumerator, which is why GetEnumerator below builds
      // a new instance rather than returning this.
      var v_enumerador = p_modulo.DefinirTipo (p_tipoDelegado.Name + "_Enumerador",
        TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass, typeof (object), v_interfaz, p_callback);

      // One private field per Invoke parameter, named after the parameter plus an underscore. The
      // field for position 0 holds the transaction, and MoveNext reads it as p_campos[0].
      var v_campos = p_parametros.Select (p_parametro => v_enumerador.DefinirCampo (p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private)).ToArray ();
      // The state flag is 0 until the first MoveNext has opened the reader and 1 afterwards. It
      // decides whether MoveNext builds the command or reuses the stored one.
      var v_estado = v_enumerador.DefinirCampo ("estado_", typeof (int), FieldAttributes.Private);
      var v_tipoRegistro = p_tipoResultado.GetGenericArguments () [0];
      var v_current = v_enumerador.DefinirCampo ("current_", v_tipoRegistro, FieldAttributes.Private);

      // The command and reader are kept in fields so that later MoveNext calls read from the same
      // reader and Dispose can release both.
      var v_comando = v_enumerador.DefinirCampo ("command_", typeof (System.Data.IDbCommand), FieldAttributes.Private);
      var v_dataReader = v_enumerador.DefinirCampo ("dataReader_", typeof (System.Data.IDataReader), FieldAttributes.Private);

      // Family (4) combined with FamANDAssem (2) gives access value 6, the same as
      // MethodAttributes.Public. Argument i is read from position i + 1 because position 0 is the
      // instance. The constructor copies each argument into its field and then resets state,
      // current, command and reader.
      var v_constructor = new Constructor (MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder,
        p_parametros.Select (p_parametro => p_parametro.ParameterType).ToArray (), p_this => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Nop (),
          p_parametros.Zip (v_campos, (p_parametro, p_campo) => Sentencia.Asignacion (Expresion.Campo (p_this, p_campo), Expresion.Parametro (p_parametro, p_parametro.Position + 1)))),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_estado), Entero (0))),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_current), Nulo)),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_comando), Nulo)),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_dataReader), Nulo)),
          Sentencia.Return ()));
      v_enumerador.Insertar (v_constructor);

      // The non-generic Current getter is private and tied to IEnumerator.Current's getter. It is
      // reachable only through that interface and returns the same current_ field as the generic
      // getter.
      v_enumerador.Insertar (new Propiedad ("Current", PropertyAttributes.None, new Metodo ("get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, typeof (object), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return (Expresion.Campo (p_this, v_current))).Sobrecarga (typeof (System.Collections.IEnumerator).GetProperty ("Current").GetGetMethod ())));
      // Reset always throws NotSupportedException. Starting over is done by asking the enumerable
      // for a new enumerator.
      v_enumerador.Insertar (new Metodo ("Reset", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Throw (Instancia (typeof (NotSupportedException))), Sentencia.Return ())));
      // The generic Current getter returns current_ typed as the element type. It holds null
      // before the first successful MoveNext.
      v_enumerador.Insertar (new Propiedad ("Current", PropertyAttributes.None, new Metodo ("get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, v_tipoRegistro,
        DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return (Expresion.Campo (p_this, v_current))).Sobrecarga (v_tipoEnumerator.GetProperty ("Current").GetGetMethod ())));

      // MoveNext needs every field created above, so it is generated only after they exist.
      CrearMetodo__IEnumerator_MoveNext (p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader, p_config);
      // The non-generic GetEnumerator always throws NotSupportedException, so only the generic
      // IEnumerable<T> form can be enumerated.
      v_enumerador.Insertar (new Metodo ("GetEnumerator", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (System.Collections.IEnumerator), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Throw (Instancia (typeof (NotSupportedException))), Sentencia.Return ())));
      // Each call builds a new enumerator from this instance's field values, starting in state 0.
      // Two foreach loops over the same result therefore run the procedure twice, each with its
      // own command and reader.
      v_enumerador.Insertar (new Metodo ("GetEnumerator", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, v_tipoEnumerator, DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return (Instancia (v_constructor, v_campos.Select (p_campo => Expresion.Campo (p_this, p_campo)).ToArray ()))).Sobrecarga (v_tipoEnumerable.GetMethod ("GetEnumerator")));
      // Disposes the reader before the command, nulling each field after its Dispose. A second
      // Dispose skips both releases, though it writes the closing "<<< name()" trace line again.
      v_enumerador.Insertar (new Metodo ("Dispose", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego ( Sentencia.Si (No(Igual(Expresion.Campo (p_this, v_dataReader), Nulo)),
          Sentencia.Luego (Sentencia.Llamada (Expresion.Campo (p_this, v_dataReader), "Dispose", typeof (IDisposable)), Sentencia.Asignacion (Expresion.Campo (p_this, v_dataReader), Nulo))),
          Sentencia.Si (No(Igual(Expresion.Campo (p_this, v_comando), Nulo)),
          Sentencia.Luego (Sentencia.Llamada (Expresion.Campo (p_this, v_comando), "Dispose", typeof (IDisposable)), Sentencia.Asignacion (Expresion.Campo (p_this, v_comando), Nulo)))), Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("<<< {0}()", p_nombreFuncion)))), Sentencia.Return ())));
    }

    /// <summary>
    /// Generates MoveNext. The first call builds and runs the command, and every call then advances
    /// the reader and turns the row into an item. Row values are converted through the descriptors,
    /// and most trace output depends on p_config.Traza.
    /// </summary>
    static void CrearMetodo__IEnumerator_MoveNext (IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion,
      Type p_tipoResultado, ParameterInfo[] p_parametros, Type p_tipoElemento, Tipo p_enumerador,
      Campo[] p_campos, Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader, Config p_config) {

      // These locals exist only for one MoveNext call. Values that must survive between calls live
      // in the enumerator's fields.
      var v_comando = new Variable (typeof (System.Data.IDbCommand));
      var v_transaccion = new Variable (typeof (System.Data.IDbTransaction));
      var v_coleccionParametros = new Variable (typeof (System.Data.IDataParameterCollection));
      var v_crono = new Variable (typeof (Stopwatch));

      // The element interface's properties give the column order and the trace header. With
      // properties Id and Nombre, the header lines are "    Id\tNombre" and "    --\t------", one
      // dash per name character.
      var v_propiedades = p_tipoResultado.GetGenericArguments ().SelectMany (p_interfazElemento => p_interfazElemento.GetProperties ()).ToArray ();
      var v_dataReader = new Variable (typeof (System.Data.IDataReader));
      // Pairs each function parameter after the transaction with its field, a fresh IDataParameter
      // local and its descriptor. The call trace prints out parameters by name and the rest
      // through their descriptor's FormatoLiteral with a "{index}" placeholder. If that literal
      // were "'{0}'", the second parameter would appear as '{1}' and be filled from its field at
      // run time.
      var v_parametros = p_parametros.Skip (1).Zip (p_campos.Skip (1), (p_parametro, p_campo) => Tuple.Create (p_parametro, p_campo, new Variable (typeof (System.Data.IDataParameter)), FactoriaMetodosOleDb.ObtenerDescriptor (p_tipos, p_parametro.ParameterType))).ToArray ();
      // Keeps each property's position so that reader column i is converted with property i's
      // descriptor. Columns must come back in the same order as the interface declares its
      // properties.
      var v_descriptores = v_propiedades.Select ((p_propiedad, p_indice) => Tuple.Create (FactoriaMetodosOleDb.ObtenerDescriptor (p_tipos, p_propiedad.PropertyType), p_indice)).ToArray ();
      // Holds the result of IDataReader.Read so that a false value can end the enumeration before
      // an item is built.
      var v_resultado = new Variable (typeof (bool));

      // On the first call, the state is 0. The command is created on the transaction's connection,
      // set up as a stored procedure named after the function, and given one parameter per
      // function argument. Each parameter is added to the collection before its descriptor
      // initialises it and assigns its converted value. ExecuteReader failures are rethrown as
      // DalrazoException with the function name. Then the reader is stored and the state set to 1.
      // Later calls reload the command and reader locals from the fields, because the row
      // conversion reads the local reader. A false Read returns false and leaves reader and
      // command open until Dispose.
      p_enumerador.Insertar (new Metodo ("MoveNext", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (bool), DefinicionParametroMetodo.ParametrosVacios, p_this =>
        Sentencia.Luego (Sentencia.Luego (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (
          Sentencia.Si (Igual (Expresion.Campo (p_this, p_estado), Entero (0)),
            Sentencia.Luego (Sentencia.LuegoSi (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
              Sentencia.LuegoSi (Sentencia.LuegoSi (Sentencia.LuegoSi (
                Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
                  Sentencia.Asignacion (v_transaccion, Expresion.Campo (p_this, p_campos[0])),
                  Sentencia.Asignacion (v_comando, Expresion.Llamada (Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction)), "CreateCommand", typeof (System.Data.IDbConnection)))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Connection", typeof (System.Data.IDbCommand)), Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction)))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Transaction", typeof (System.Data.IDbCommand)), v_transaccion)),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandType", typeof (System.Data.IDbCommand)), Entero ((int) System.Data.CommandType.StoredProcedure))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandText", typeof (System.Data.IDbCommand)), Texto (p_nombreFuncion))),
                  Sentencia.Asignacion (v_coleccionParametros, Expresion.Propiedad (v_comando, "Parameters", typeof (System.Data.IDbCommand)))),
                  v_parametros.Select (p_parametro => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
                    Sentencia.Asignacion (p_parametro.Item3, Expresion.Llamada (v_comando, "CreateParameter", typeof (System.Data.IDbCommand))),
                    Sentencia.Llamada (v_coleccionParametros, "Add", typeof (System.Collections.IList), p_parametro.Item3)),
                    DescriptorTipo.InicializacionParametroBd (p_parametro.Item4, p_parametro.Item3, p_parametro.Item1)),
                    Sentencia.Asignacion (Expresion.Propiedad (p_parametro.Item3, "Value", typeof (System.Data.IDataParameter)), p_parametro.Item4.ComoValorBd (Expresion.Campo (p_this, p_parametro.Item2)))))),
                  Sentencia.Asignacion (Expresion.Campo (p_this, p_comando), v_comando)),
                p_parametros.Skip (1).Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)),
                  Texto (string.Format (">>> {0}({1})", p_nombreFuncion, p_parametros.Skip (1).Select ((parameterInfo, index) => parameterInfo.IsDefined (typeof (System.Runtime.InteropServices.OutAttribute), false) ? parameterInfo.Name : string.Format (FactoriaMetodosOleDb.ObtenerDescriptor (p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index.ToString () + "}")).Aggregate ((p_anterior, p_siguiente) => p_anterior + ", " + p_siguiente))),
                  Array <object> (p_campos.Skip (1).Select (p_campo => ComoReferencia (Expresion.Campo (p_this, p_campo))).ToArray ())))),
                !p_parametros.Skip (1).Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format (">>> {0}()", p_nombreFuncion)))),
                !p_config.Traza, () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (">>> Sin trazas"))),
              Sentencia.Try (Sentencia.Asignacion (v_dataReader, Expresion.Llamada (v_comando, "ExecuteReader", typeof (System.Data.IDbCommand))),
                Sentencia.Catch <Exception> (p_excepcion => Sentencia.Throw (Instancia (typeof (DalrazoException), Expresion.Propiedad (p_excepcion, "Message", typeof (Exception)), Texto (p_nombreFuncion)))))),
              Sentencia.Asignacion (Expresion.Campo (p_this, p_dataReader), v_dataReader)),
              Sentencia.Asignacion (v_crono, Expresion.Llamada ("StartNew", typeof (Stopwatch)))),
              p_config.Traza, () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => propertyInfo.Name).Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))))),
              p_config.Traza, () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => new string ('-', propertyInfo.Name.Length)).Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))))),
              Sentencia.Asignacion (Expresion.Campo (p_this, p_estado), Entero (1))),
            Sentencia.Luego (Sentencia.Asignacion (v_comando, Expresion.Campo (p_this, p_comando)), Sentencia.Asignacion (v_dataReader, Expresion.Campo (p_this, p_dataReader)))),
          Sentencia.Try (Sentencia.Asignacion (v_resultado, Expresion.Llamada (Expresion.Campo (p_this, p_dataReader), "Read", typeof (System.Data.IDataReader))),
            Sentencia.Catch <Exception> (p_excepcion => Sentencia.Throw (Instancia (typeof (DalrazoException), Expresion.Propiedad (p_excepcion, "Message", typeof (Exception)), Texto (p_nombreFuncion)))))),
          Sentencia.Si (No (v_resultado), Sentencia.Return (Entero (0)))),
          p_config.Traza, () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)),
            Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => "{" + index.ToString () + "}").Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))),
            Array <object> (v_propiedades.Select ((p_propiedad, p_indice) => Expresion.Llamada (v_dataReader, "get_Item", typeof (System.Data.IDataRecord), Entero (p_indice))).ToArray ())))),
          Sentencia.Asignacion (Expresion.Campo (p_this, p_current), Instancia (p_tipoElemento, v_descriptores.Select (p_propiedad => ComoValorNet (Expresion.Llamada (v_dataReader, "get_Item", typeof (System.Data.IDataRecord), Entero (p_propiedad.Item2)), p_propiedad.Item1)).ToArray ()))),
        Sentencia.Return (Entero (1)))));
    }

    /// <summary>
    /// Emits the item class. It implements the result's element interface with one read-only
    /// property per interface property, backed by a private field, and its constructor takes the
    /// values in property order.
    /// </summary>
    static void CrearTipoElemento (Modulo p_modulo, Type p_tipoDelegado, Type p_tipoResultado, Config p_config, Action <Type> p_callback) {
      // This holds all generic arguments of the result type. For IEnumerable<T> that is just T,
      // which the class implements.
      var v_tipoRegistro = p_tipoResultado.GetGenericArguments ();
      // The class derives from object and is sealed. It is not marked public here, while its
      // constructor and getters are.
      var v_tipo = p_modulo.DefinirTipo (p_tipoDelegado.Name + "_Item", TypeAttributes.Sealed, typeof (object), v_tipoRegistro, p_callback);

      // GetProperties on an interface returns only the properties it declares itself, not those of
      // interfaces it extends. Only those get fields and getters.
      var v_propiedades = v_tipoRegistro.SelectMany (p_tipoElemento => p_tipoElemento.GetProperties ()).ToArray ();
      // Field names are the property name prefixed with an underscore, so property Nombre is
      // backed by _Nombre.
      var v_campos = v_propiedades.Select (p_propiedad => v_tipo.DefinirCampo ("_" + p_propiedad.Name, p_propiedad.PropertyType, FieldAttributes.Private)).ToArray ();

      // The constructor's parameters follow the property order. Argument p_indice + 1 goes into
      // field p_indice, since position 0 is the instance. MoveNext passes converted column values
      // in this same order.
      v_tipo.Insertar (new Constructor (MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.HasThis, v_tipo.builder, v_propiedades.Select (p_propiedad => p_propiedad.PropertyType).ToArray (), p_this => Sentencia.Luego (Sentencia.Luego (Sentencia.Nop (), v_campos.Select ((p_campo, p_indice) => new {
        Parametro = Expresion.Parametro (p_indice + 1, p_campo.Nombre, p_campo.Tipo, Direccion.Entrada, null),
        Campo = Expresion.Campo (p_this, p_campo)
      }).Select (p_par => Sentencia.Asignacion (p_par.Campo, p_par.Parametro))), Sentencia.Return ())));

      // Each getter is public, virtual, final and new-slot, named get_ plus the property name,
      // with the field's type. This lets it match the interface's getter by name and signature,
      // and it simply returns the backing field.
      v_tipo.Insertar (v_propiedades.Zip (v_campos, (p_info, p_campo) => new { Nombre = p_info.Name, Campo = p_campo }).Select (p_par => new Propiedad (p_par.Nombre, PropertyAttributes.None, new Metodo ("get_" + p_par.Nombre, MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, p_par.Campo.Tipo, DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return (Expresion.Campo (p_this, p_par.Campo))))));
    }

    /// <summary>
    /// The SQL-text counterpart of CrearMetodoEnumerable. The command text comes from the
    /// delegate's second argument at run time, and parameter names come from p_sql's method.
    /// </summary>
    static MetodoDinamico CrearMetodoEnumerableSql (IDictionary<Type, IDescriptorTipo> p_tipos,
      Delegate p_sql, Type p_tipoDelegado, MethodInfo p_especificacionMetodo, Type p_tipoResultado, ParameterInfo[] p_parametros, Config p_config) {

      // The enumerator reads its transaction from the first field and its SQL text from the
      // second, so Invoke needs at least those two parameters.
      if (p_parametros.Length < 2) throw new InvalidOperationException ("No puede crearse función si no tiene al menos los parámetros transacción y sql de tipo IDbTransaction y string respectivamente");
      // The name is used only in trace lines, for example "Clientes_Sql" for a delegate type named
      // Clientes.
      var v_nombreFuncion = string.Format ("{0}_Sql", p_tipoDelegado.Name);

      // As in the stored-procedure path, each call gets its own collectible assembly, so repeated
      // calls with the same delegate name do not clash.
      var v_ensamblado = new Ensamblado (p_tipoDelegado.Name + "_Ensamblado", AssemblyBuilderAccess.RunAndCollect);
      var v_modulo = v_ensamblado.DefinirModulo (p_tipoDelegado.Name + "_Modulo");

      MetodoDinamico v_metodoDinamico = null;
      // Same nesting as the stored-procedure path: the item type first, then the enumerator built
      // with it, then the delegate body built from the enumerator type.
      CrearTipoElemento (v_modulo, p_tipoDelegado, p_tipoResultado, p_config, p_tipoElemento =>
      CrearTipoEnumeradorSql (p_tipos, v_modulo, v_nombreFuncion, p_sql, p_tipoDelegado, p_parametros, p_tipoResultado, p_tipoElemento, p_tipoEnumerador => {

        // The transaction again replaces the first Invoke parameter, so the constructor receives
        // [transaction, sql, further arguments...] in field order.
        var v_parametroTransaccion = new ParametroTransaccion ();
        var v_parametrosFuncion = p_especificacionMetodo.GetParameters ().Skip (1).Select (p_info => Expresion.Parametro (p_info)).ToArray ();
        var v_parametros = Enumerable.Empty <IParametro> ().DefaultIfEmpty (v_parametroTransaccion).Concat (v_parametrosFuncion).ToArray ();
        v_metodoDinamico = new MetodoDinamico (p_especificacionMetodo, p_this =>
          Sentencia.Return (Instancia (p_tipoEnumerador, v_parametros))
        );

      }));

      // Generation happens after the callbacks so that all three pieces are defined in the module
      // first.
      v_ensamblado.Generar ();
      return v_metodoDinamico;
    }

    /// <summary>
    /// Defines the same enumerator shape as CrearTipoEnumerador, with the same fields, constructor,
    /// Current, Reset, GetEnumerator and Dispose. Only MoveNext differs: it runs text taken from
    /// the second field and has no Config, so its traces are not switched off.
    /// </summary>
    static void CrearTipoEnumeradorSql (IDictionary<Type, IDescriptorTipo> p_tipos, Modulo p_modulo, string p_nombreFuncion,
      Delegate p_sql, Type p_tipoDelegado, ParameterInfo[] p_parametros, Type p_tipoResultado, Type p_tipoElemento, Action <Type> p_callback) {

      var v_tipoEnumerator = typeof (IEnumerator <>).MakeGenericType (p_tipoResultado.GetGenericArguments ());
      var v_tipoEnumerable = typeof (IEnumerable <>).MakeGenericType (p_tipoResultado.GetGenericArguments ());
      var v_interfaz = new Type [] {
        v_tipoEnumerator,
        typeof (System.Collections.IEnumerator),
        v_tipoEnumerable,
        typeof (System.Collections.IEnumerable),
        typeof (IDisposable)
      };

      var v_enumerador = p_modulo.DefinirTipo (p_tipoDelegado.Name + "_Enumerador",
        TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass, typeof (object), v_interfaz, p_callback);

      // The field for position 1 holds the SQL text that MoveNextSql puts into CommandText.
      var v_campos = p_parametros.Select (p_parametro => v_enumerador.DefinirCampo (p_parametro.Name + "_", p_parametro.ParameterType, FieldAttributes.Private)).ToArray ();
      var v_estado = v_enumerador.DefinirCampo ("estado_", typeof (int), FieldAttributes.Private);
      var v_tipoRegistro = p_tipoResultado.GetGenericArguments () [0];
      var v_current = v_enumerador.DefinirCampo ("current_", v_tipoRegistro, FieldAttributes.Private);

      var v_comando = v_enumerador.DefinirCampo ("command_", typeof (System.Data.IDbCommand), FieldAttributes.Private);
      var v_dataReader = v_enumerador.DefinirCampo ("dataReader_", typeof (System.Data.IDataReader), FieldAttributes.Private);

      // Same constructor as in the stored-procedure enumerator. Family | FamANDAssem is access
      // value 6, the same as Public, and argument i is read from position i + 1.
      var v_constructor = new Constructor (MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig, CallingConventions.Standard, v_enumerador.builder,
        p_parametros.Select (p_parametro => p_parametro.ParameterType).ToArray (), p_this => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Nop (),
          p_parametros.Zip (v_campos, (p_parametro, p_campo) => Sentencia.Asignacion (Expresion.Campo (p_this, p_campo), Expresion.Parametro (p_parametro, p_parametro.Position + 1)))),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_estado), Entero (0))),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_current), Nulo)),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_comando), Nulo)),
          Sentencia.Asignacion (Expresion.Campo (p_this, v_dataReader), Nulo)),
          Sentencia.Return ()));
      v_enumerador.Insertar (v_constructor);

      v_enumerador.Insertar (new Propiedad ("Current", PropertyAttributes.None, new Metodo ("get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, typeof (object), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return (Expresion.Campo (p_this, v_current))).Sobrecarga (typeof (System.Collections.IEnumerator).GetProperty ("Current").GetGetMethod ())));
      v_enumerador.Insertar (new Metodo ("Reset", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Throw (Instancia (typeof (NotSupportedException))), Sentencia.Return ())));
      v_enumerador.Insertar (new Propiedad ("Current", PropertyAttributes.None, new Metodo ("get_Current", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName, v_tipoRegistro,
        DefinicionParametroMetodo.ParametrosVacios, p_this => Sentencia.Return (Expresion.Campo (p_this, v_current))).Sobrecarga (v_tipoEnumerator.GetProperty ("Current").GetGetMethod ())));

      // MoveNextSql also receives p_sql, so the names of that delegate's parameters can be written
      // into the command parameters.
      CrearMetodo__IEnumerator_MoveNextSql (p_tipos, p_nombreFuncion, p_tipoResultado, p_parametros, p_sql, p_tipoElemento, v_enumerador, v_campos, v_estado, v_current, v_comando, v_dataReader);
      v_enumerador.Insertar (new Metodo ("GetEnumerator", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (System.Collections.IEnumerator), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Throw (Instancia (typeof (NotSupportedException))), Sentencia.Return ())));
      v_enumerador.Insertar (new Metodo ("GetEnumerator", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, v_tipoEnumerator, DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Return (Instancia (v_constructor, v_campos.Select (p_campo => Expresion.Campo (p_this, p_campo)).ToArray ()))).Sobrecarga (v_tipoEnumerable.GetMethod ("GetEnumerator")));
      // Releases the reader, then the command, nulling each field. The closing trace line uses the
      // "_Sql" function name.
      v_enumerador.Insertar (new Metodo ("Dispose", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (void), DefinicionParametroMetodo.ParametrosVacios,
        p_this => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego ( Sentencia.Si (No(Igual(Expresion.Campo (p_this, v_dataReader), Nulo)),
          Sentencia.Luego (Sentencia.Llamada (Expresion.Campo (p_this, v_dataReader), "Dispose", typeof (IDisposable)), Sentencia.Asignacion (Expresion.Campo (p_this, v_dataReader), Nulo))),
          Sentencia.Si (No(Igual(Expresion.Campo (p_this, v_comando), Nulo)),
          Sentencia.Luego (Sentencia.Llamada (Expresion.Campo (p_this, v_comando), "Dispose", typeof (IDisposable)), Sentencia.Asignacion (Expresion.Campo (p_this, v_comando), Nulo)))), Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("<<< {0}()", p_nombreFuncion)))), Sentencia.Return ())));
    }

    /// <summary>
    /// Generates MoveNext for SQL text. The command type is Text, and CommandText is read from the
    /// second field on the first call. Parameters are named from p_sql before a positional
    /// conversion step. Trace lines here are written regardless of configuration, and exceptions
    /// from ExecuteReader and Read are not wrapped.
    /// </summary>
    static void CrearMetodo__IEnumerator_MoveNextSql (IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion,
      Type p_tipoResultado, ParameterInfo[] p_parametros, Delegate p_sql, Type p_tipoElemento, Tipo p_enumerador,
      Campo[] p_campos, Campo p_estado, Campo p_current, Campo p_comando, Campo p_dataReader) {

      var v_comando = new Variable(typeof(System.Data.IDbCommand));
      var v_transaccion = new Variable (typeof (System.Data.IDbTransaction));
      // Receives the SQL text from field 1 before it is placed in CommandText.
      var v_sql = new Variable(typeof(string));
      var v_coleccionParametros = new Variable(typeof(System.Data.IDataParameterCollection));
      var v_crono = new Variable(typeof(System.Diagnostics.Stopwatch));
      var v_propiedades = p_tipoResultado.GetGenericArguments ().SelectMany (p_interfazElemento => p_interfazElemento.GetProperties ()).ToArray ();
      var v_dataReader = new Variable (typeof (System.Data.IDataReader));
      // Only the names of p_sql's parameters are used; the delegate itself is never invoked here.
      var v_parametrosSql = p_sql.Method.GetParameters ();
      // Pairs each Invoke parameter after the first, beginning with the one stored in p_campos[1],
      // with p_sql's parameters by position. Zip stops at the shorter list, so entries beyond it
      // on either side get no command parameter. Each tuple holds the ParameterInfo, the SQL name,
      // the field, the IDataParameter local and the descriptor.
      var v_parametros = p_parametros.Skip (1).Zip(p_campos.Skip(1), (p_parametro, p_campo) => 
Tuple.Create(p_parametro, p_campo, new Variable(typeof(System.Data.IDataParameter)), FactoriaMetodosOleDb.ObtenerDescriptor(p_tipos, p_parametro.ParameterType))).Zip(v_parametrosSql, (p, p_parametroSql) => Tuple.Create(p.Item1, p_parametroSql.Name, p.Item2, p.Item3, p.Item4)).ToArray();
      // Holds the result of Read so that a false value can stop before an item is built.
      var v_resultado = new Variable (typeof (bool));

      // On the first call, each command parameter gets its name from p_sql before its descriptor
      // initialises it and sets Value. ConvertNamedParametersToPositionalParameters is called only
      // after every parameter is added and named, so it sees the full list. The column header
      // lines are always written before the state becomes 1. Later calls reload the command and
      // reader locals from the fields.
      p_enumerador.Insertar (new Metodo ("MoveNext", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, typeof (bool), DefinicionParametroMetodo.ParametrosVacios, p_this =>
        Sentencia.Luego (Sentencia.LuegoSi (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
          Sentencia.Si (Igual (Expresion.Campo (p_this, p_estado), Entero (0)),
            Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
              Sentencia.LuegoSi (Sentencia.LuegoSi (
                Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
                  Sentencia.Asignacion (v_transaccion, Expresion.Campo (p_this, p_campos[0])),
                  Sentencia.Asignacion (v_sql, Expresion.Campo (p_this, p_campos[1]))),
                  Sentencia.Asignacion (v_comando, Expresion.Llamada (Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction)), "CreateCommand", typeof (System.Data.IDbConnection)))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Connection", typeof (System.Data.IDbCommand)), Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction)))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Transaction", typeof (System.Data.IDbCommand)), v_transaccion)),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandType", typeof (System.Data.IDbCommand)), Entero ((int) System.Data.CommandType.Text))),
                  Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandText", typeof (System.Data.IDbCommand)), v_sql)),
                  Sentencia.Asignacion (v_coleccionParametros, Expresion.Propiedad (v_comando, "Parameters", typeof (System.Data.IDbCommand)))),
                  v_parametros.Select (p_parametro => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
                    Sentencia.Asignacion (p_parametro.Item4, Expresion.Llamada (v_comando, "CreateParameter", typeof (System.Data.IDbCommand))),
                    Sentencia.Llamada (v_coleccionParametros, "Add", typeof (System.Collections.IList), p_parametro.Item4)),
                    Sentencia.Asignacion (Expresion.Propiedad (p_parametro.Item4, "ParameterName", typeof (System.Data.IDataParameter)), Texto (p_parametro.Item2))),
                    DescriptorTipo.InicializacionParametroBd (p_parametro.Item5, p_parametro.Item4, p_parametro.Item1)),
                    Sentencia.Asignacion (Expresion.Propiedad (p_parametro.Item4, "Value", typeof (System.Data.IDataParameter)), p_parametro.Item5.ComoValorBd (Expresion.Campo (p_this, p_parametro.Item3)))))),
                  Sentencia.Llamada ("ConvertNamedParametersToPositionalParameters", typeof (OleDbCommandExtensions), v_comando)),
                  Sentencia.Asignacion (Expresion.Campo (p_this, p_comando), v_comando)),
                p_parametros.Skip (1).Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)),
                  Texto (string.Format (">>> {0}({1})", p_nombreFuncion, p_parametros.Skip (1).Select ((parameterInfo, index) => parameterInfo.IsDefined (typeof (System.Runtime.InteropServices.OutAttribute), false) ? parameterInfo.Name : string.Format (FactoriaMetodosOleDb.ObtenerDescriptor (p_tipos, parameterInfo.ParameterType).FormatoLiteral, "{" + index.ToString () + "}")).Aggregate ((p_anterior, p_siguiente) => p_anterior + ", " + p_siguiente))),
                  Array <object> (p_campos.Skip (1).Select (p_campo => ComoReferencia (Expresion.Campo (p_this, p_campo))).ToArray ())))),
                !p_parametros.Skip (1).Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format (">>> {0}()", p_nombreFuncion)))),
              Sentencia.Asignacion (v_dataReader, Expresion.Llamada (v_comando, "ExecuteReader", typeof (System.Data.IDbCommand)))),
              Sentencia.Asignacion (Expresion.Campo (p_this, p_dataReader), v_dataReader)),
              Sentencia.Asignacion (v_crono, Expresion.Llamada ("StartNew", typeof (Stopwatch)))),
              Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => propertyInfo.Name).Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))))),
              Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => new string ('-', propertyInfo.Name.Length)).Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))))),
              Sentencia.Asignacion (Expresion.Campo (p_this, p_estado), Entero (1))),
            Sentencia.Luego (Sentencia.Asignacion (v_comando, Expresion.Campo (p_this, p_comando)), Sentencia.Asignacion (v_dataReader, Expresion.Campo (p_this, p_dataReader)))),
          Sentencia.Asignacion (v_resultado, Expresion.Llamada (Expresion.Campo (p_this, p_dataReader), "Read", typeof (System.Data.IDataReader)))),
          Sentencia.Si (No (v_resultado), Sentencia.Return (Entero (0)))),
          Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)),
            Texto (string.Format ("    {0}", v_propiedades.Select ((propertyInfo, index) => "{" + index.ToString () + "}").Aggregate ((p_anterior, p_siguiente) => p_anterior + "\t" + p_siguiente))),
            Array <object> (v_propiedades.Select ((p_propiedad, p_indice) => Expresion.Llamada (v_dataReader, "get_Item", typeof (System.Data.IDataRecord), Entero (p_indice))).ToArray ())))),
          p_tipoResultado != typeof (IEnumerable <IProxyDataRecord>), () => {
            // Column i is converted with property i's descriptor, relying on the reader's columns
            // following the interface's property order.
            var v_descriptores = v_propiedades.Select ((p_propiedad, p_indice) => new { Descriptor = FactoriaMetodosOleDb.ObtenerDescriptor (p_tipos, p_propiedad.PropertyType), Posicion = p_indice }).ToArray ();
            // Builds the item from converted column values. For IEnumerable<IProxyDataRecord> the
            // branch below runs instead, and the item's constructor receives the reader itself.
            return Sentencia.Asignacion (Expresion.Campo (p_this, p_current), Instancia (p_tipoElemento, v_descriptores.Select (p_propiedad => ComoValorNet (Expresion.Llamada (v_dataReader, "get_Item", typeof (System.Data.IDataRecord), Entero (p_propiedad.Posicion)), p_propiedad.Descriptor)).ToArray ()));
          }),
          p_tipoResultado == typeof (IEnumerable <IProxyDataRecord>), () => Sentencia.Asignacion (Expresion.Campo (p_this, p_current), Instancia (p_tipoElemento, v_dataReader))),
        Sentencia.Return (Entero (1)))));
    }

    /// <summary>
    /// Builds a method that runs the stored procedure p_nombreFuncion with ExecuteNonQuery. It maps
    /// each function parameter to a named command parameter and copies out, in-out and return
    /// values back through the descriptors. Timing and values are traced, and the command is
    /// disposed on both success and failure.
    /// </summary>
    static MetodoDinamico CrearMetodoNonQuery (IDictionary<Type, IDescriptorTipo> p_tipos, string p_nombreFuncion, MethodInfo p_metodo, ParameterInfo[] p_parametros, Config p_config) {
      // Stands in for the first Invoke parameter. Its Connection creates the command, and it
      // becomes the command's transaction.
      var v_transaccion = new ParametroTransaccion ();
      // Skip(1) drops the transaction. Each remaining parameter gets its expression, an
      // IDataParameter local and its descriptor, in declaration order.
      var v_parametros = p_parametros.Skip (1).Select (p_parametro => new {
        Parametro = Expresion.Parametro (p_parametro),
          ParametroBd = new Variable (typeof (System.Data.IDataParameter)),
          Descriptor = ObtenerDescriptor (p_tipos, p_parametro.ParameterType)
      }).ToArray ();
      // Parameters whose value must be read back after execution, which are out-only and in-out
      // parameters.
      var v_parametrosDeSalida = v_parametros.Where (p_parametro => p_parametro.Parametro.DeSalida || p_parametro.Parametro.DeEntradaSalida).ToArray ();

      // These three stay null for a void Invoke. Every use of them below is emitted only when the
      // return type is not void.
      Variable v_resultado = null;
      IDescriptorTipo v_descriptorResultado = null;
      Variable v_parametroResultado = null;
      // A non-void result needs a registered descriptor too, used both to set up the return-value
      // parameter and to convert its value back.
      if (!p_metodo.ReturnType.Equals (typeof (void))) {
        v_descriptorResultado = ObtenerDescriptor (p_tipos, p_metodo.ReturnType);

        v_resultado = new Variable (p_metodo.ReturnType);
        v_parametroResultado = new Variable (typeof (System.Data.IDataParameter));
      }

      // The command is a local and is disposed within the same call, in contrast to the
      // enumerator, which keeps it open across MoveNext calls.
      var v_comando = new Variable (typeof (System.Data.IDbCommand));
      var v_coleccionParametros = new Variable (typeof (System.Data.IDataParameterCollection));
      var v_crono = new Variable (typeof (Stopwatch));

      // Order of the body: trace the call, start the stopwatch, create the command, then a try
      // block. In that block the command is set up with the return-value parameter added first,
      // ExecuteNonQuery runs, and out values and the result are copied back. After it the command
      // is disposed, the stopwatch stopped, and the out values and elapsed time traced. A failed
      // ExecuteNonQuery is traced with type, message and stack, then rethrown. The outer catch
      // disposes the command and rethrows. For procedure P returning int and a descriptor literal
      // of "{0}", the last line format is "<<< P() = {0}   // Tiempo transcurrido: {1}".
      return new MetodoDinamico (p_metodo, p_this => Sentencia.Luego (Sentencia.LuegoSi (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
        Sentencia.LuegoSi (Sentencia.LuegoSi (Sentencia.Nop (), v_parametros.Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)), Texto (string.Format (">>> {0}({1})", p_nombreFuncion, v_parametros.Select ((v_parametro, p_indice) => {
        // In the call trace, out-only parameters show just their name and in-out ones show name:=
        // followed by their literal. Input-only ones show their literal alone. Out-only arguments
        // are passed as null because they have no value before the call.
        if (v_parametro.Parametro.DeSalida || v_parametro.Parametro.DeEntradaSalida) {
          // For an in-out parameter named saldo whose literal were "{0}", the call trace would
          // show saldo:={1} when it is the second parameter.
          if (v_parametro.Parametro.DeEntradaSalida)
            return v_parametro.Parametro.Nombre + ":=" + string.Format (v_parametro.Descriptor.FormatoLiteral, "{" + p_indice + "}");
          else
            return v_parametro.Parametro.Nombre;
        } else
          return string.Format (v_parametro.Descriptor.FormatoLiteral, "{" + p_indice + "}");
      }).Aggregate ((p_anterior, p_siguiente) => p_anterior + ", " + p_siguiente))), Array <object> (v_parametros.Select (v_parametro => !v_parametro.Parametro.DeEntrada && !v_parametro.Parametro.DeEntradaSalida ? (IExpresion) Nulo : v_parametro.Descriptor.ComoValorBd (v_parametro.Parametro)).ToArray ())))),
        !v_parametros.Any (), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format (">>> {0}()", p_nombreFuncion)))),
        Sentencia.Asignacion (v_crono, Expresion.Llamada ("StartNew", typeof (Stopwatch)))),
        Sentencia.Asignacion (v_comando, Expresion.Llamada (Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction)), "CreateCommand", typeof (System.Data.IDbConnection)))),
        Sentencia.Try (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
          Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Connection", typeof (System.Data.IDbCommand)), Expresion.Propiedad (v_transaccion, "Connection", typeof (System.Data.IDbTransaction))),
          Sentencia.Asignacion (Expresion.Propiedad (v_comando, "Transaction", typeof (System.Data.IDbCommand)), v_transaccion)),
          Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandType", typeof (System.Data.IDbCommand)), Entero ((int) System.Data.CommandType.StoredProcedure))),
          Sentencia.Asignacion (Expresion.Propiedad (v_comando, "CommandText", typeof (System.Data.IDbCommand)), Texto (p_nombreFuncion))),
          Sentencia.Asignacion (v_coleccionParametros, Expresion.Propiedad (v_comando, "Parameters", typeof (System.Data.IDbCommand)))),
          p_metodo.ReturnType != typeof (void), () => Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Asignacion (v_parametroResultado, Expresion.Llamada (v_comando, "CreateParameter", typeof (System.Data.IDbCommand))), Sentencia.Llamada (v_coleccionParametros, "Add", typeof (System.Collections.IList), v_parametroResultado)), DescriptorTipo.InicializacionParametroBd (v_descriptorResultado, v_parametroResultado, p_metodo.ReturnParameter)), Sentencia.Asignacion (Expresion.Propiedad (v_parametroResultado, "Direction", typeof (System.Data.IDataParameter)), Entero ((int) System.Data.ParameterDirection.ReturnValue)))),
          v_parametros.Select (p_parametro => Sentencia.LuegoSi (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (Sentencia.Luego (
            Sentencia.Asignacion (p_parametro.ParametroBd, Expresion.Llamada (v_comando, "CreateParameter", typeof (System.Data.IDbCommand))),
            Sentencia.Llamada (v_coleccionParametros, "Add", typeof (System.Collections.IList), p_parametro.ParametroBd)),
            Sentencia.Asignacion (Expresion.Propiedad (p_parametro.ParametroBd, "ParameterName", typeof (System.Data.IDataParameter)), Texto (p_parametro.Parametro.Nombre))),
            p_parametro.Descriptor.InicializacionParametroBd (p_parametro.ParametroBd, p_parametro.Parametro)),
            Sentencia.Asignacion (Expresion.Propiedad (p_parametro.ParametroBd, "Direction", typeof (System.Data.IDataParameter)), Entero ((int) ObtenerDireccionParametroBd (p_parametro.Parametro)))),
            p_parametro.Parametro.DeEntrada || p_parametro.Parametro.DeEntradaSalida, () => Sentencia.Asignacion (Expresion.Propiedad (p_parametro.ParametroBd, "Value", typeof (System.Data.IDataParameter)), p_parametro.Descriptor.ComoValorBd (p_parametro.Parametro))))),
          Sentencia.Try (Sentencia.Llamada (v_comando, "ExecuteNonQuery", typeof (System.Data.IDbCommand)), Sentencia.Catch <Exception> (p_excepcion => Sentencia.Luego (Sentencia.Luego (
            Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Texto (string.Format ("Error {{0}} al ejecutar {0}:\n{{1}}\n{{2}}", p_nombreFuncion)), Expresion.Llamada (p_excepcion, "GetType", typeof (object)), Expresion.Propiedad (p_excepcion, "Message", typeof (Exception)), Expresion.Propiedad (p_excepcion, "StackTrace", typeof (Exception)))),
            Sentencia.Llamada ("WriteLine", typeof (Trace), Texto (string.Format ("!!! {0}()", p_nombreFuncion)))),
            Sentencia.Rethrow ())))),
          v_parametrosDeSalida.Select (p_parametro => Sentencia.Asignacion (p_parametro.Parametro, ComoValorNet (Expresion.Propiedad (p_parametro.ParametroBd, "Value", typeof (System.Data.IDataParameter)), p_parametro.Descriptor)))),
          p_metodo.ReturnType != typeof (void), () => Sentencia.Asignacion (v_resultado, ComoValorNet (Expresion.Propiedad (v_parametroResultado, "Value", typeof (System.Data.IDataParameter)), v_descriptorResultado))),
          Sentencia.Catch <Exception> (p_excepcion => Sentencia.Luego (Sentencia.Luego (Sentencia.Llamada (v_comando, "Dispose", typeof (IDisposable)), Sentencia.Asignacion (v_comando, Nulo)), Sentencia.Rethrow ())))),
        Sentencia.Llamada (v_comando, "Dispose", typeof (IDisposable))),
        Sentencia.Asignacion (v_comando, Nulo)),
        Sentencia.Llamada (v_crono, "Stop", typeof (Stopwatch))),
        v_parametrosDeSalida.Select (p_parametro => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)), Texto (string.Format ("    {0} = {1}", p_parametro.Parametro.Nombre, string.Format (p_parametro.Descriptor.FormatoLiteral, "{0}"))), Array <object> (ComoReferencia (ComoValorNet (Expresion.Propiedad (p_parametro.ParametroBd, "Value", typeof (System.Data.IDataParameter)), p_parametro.Descriptor))))))),
        p_metodo.ReturnType != typeof (void), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Expresion.Propiedad ("InvariantCulture", typeof (CultureInfo)), Texto (string.Format ("<<< {0}() = {1}   // Tiempo transcurrido: {{1}}", p_nombreFuncion, string.Format (v_descriptorResultado.FormatoLiteral, "{0}"))), Array <object> (ComoReferencia (ComoValorNet (Expresion.Propiedad (v_parametroResultado, "Value", typeof (System.Data.IDataParameter)), v_descriptorResultado)), ComoReferencia (Expresion.Propiedad (v_crono, "Elapsed", typeof (Stopwatch))))))),
        p_metodo.ReturnType == typeof (void), () => Sentencia.Llamada ("WriteLine", typeof (Trace), Expresion.Llamada ("Format", typeof (string), Texto (string.Format ("<<< {0}()   // Tiempo transcurrido: {{0}}", p_nombreFuncion)), ComoReferencia (Expresion.Propiedad (v_crono, "Elapsed", typeof (Stopwatch)))))),
        Sentencia.Return (v_resultado)));
    }

    /// <summary>
    /// Maps the parameter's Direccion to the ADO.NET direction assigned to each command parameter
    /// before execution.
    /// </summary>
    static System.Data.ParameterDirection ObtenerDireccionParametroBd (IParametro p_parametro) {
      // Entrada becomes Input and Salida becomes Output. Both flags together, or any other value,
      // fall through to InputOutput.
      switch (p_parametro.Direccion) {
        case Direccion.Entrada: return System.Data.ParameterDirection.Input;
        case Direccion.Salida: return System.Data.ParameterDirection.Output;
        // This case shares the default branch, so the combined flags and any unexpected value both
        // become InputOutput.
        case Direccion.Entrada | Direccion.Salida:
        default: return System.Data.ParameterDirection.InputOutput;
      }
    }
  }
}
