/*
 * Builds statements as deferred IL emitters: each factory method wraps a lambda in
 * SentenciaEmitida, and nothing is written until Generar is called on the outermost statement with
 * an ILGenerator. Statements compose through Luego, which sequences them, and through Si and Try,
 * which nest them. Expressions are emitted through IExpresion, and IAsignable is the assignment
 * target. Every statement leaves the evaluation stack unchanged: calls drop their results through
 * Descartar, and Catch stores the exception in a local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Dalrazo.Bd.Expresiones;

namespace Dalrazo.Bd.Sentencias
{
    /// <summary>
    /// Code that leaves the evaluation stack as it found it.
    /// </summary>
    public interface ISentencia
    {
        void Generar(ILGenerator p_il);
    }

    /// <summary>
    /// Generar emits again on each call, so a statement reused in two places is written twice.
    /// </summary>
    class SentenciaEmitida : ISentencia
    {
        readonly Action<ILGenerator> m_generador;

        public SentenciaEmitida(Action<ILGenerator> p_generador)
        {
            m_generador = p_generador;
        }

        public void Generar(ILGenerator p_il) => m_generador(p_il);
    }

    public static class Sentencia
    {
        /// <summary>
        /// Emits nothing; it can serve as the seed for the Luego overload that takes a sequence.
        /// </summary>
        public static ISentencia Nop() => new SentenciaEmitida(p_il => { });

        public static ISentencia Asignacion(IAsignable p_destino, IExpresion p_valor) => new SentenciaEmitida(p_il => p_destino.GenerarAsignacion(p_il, p_valor));

        /// <summary>
        /// Emits the first statement and then the second, in that order.
        /// </summary>
        public static ISentencia Luego(this ISentencia p_primera, ISentencia p_segunda) => new SentenciaEmitida(p_il =>
        {
            p_primera.Generar(p_il);
            p_segunda.Generar(p_il);
        });

        /// <summary>
        /// Folds from the left: Luego(a, [b, c]) becomes Luego(Luego(a, b), c) and emits a, b, c;
        /// an empty sequence returns p_primera unchanged.
        /// </summary>
        public static ISentencia Luego(this ISentencia p_primera, IEnumerable<ISentencia> p_siguientes) =>
            p_siguientes.Aggregate(p_primera, (p_anterior, p_siguiente) => Luego(p_anterior, p_siguiente));

        /// <summary>
        /// p_siguiente is invoked only when the condition is true, so the next statement is not
        /// even built otherwise.
        /// </summary>
        public static ISentencia LuegoSi(ISentencia p_sentencia, bool p_condicion, Func<ISentencia> p_siguiente) =>
            p_condicion ? Luego(p_sentencia, p_siguiente()) : p_sentencia;

        /// <summary>
        /// The condition is emitted as a bool, and Brfalse skips to the else label. The then branch
        /// ends with a jump over the else part. Without an else part, both labels mark the same
        /// spot.
        /// </summary>
        public static ISentencia Si(IExpresion p_condicion, ISentencia p_entonces, ISentencia p_sino = null) => new SentenciaEmitida(p_il =>
        {
            var v_sino = p_il.DefineLabel();
            var v_fin = p_il.DefineLabel();
            Expresion.Valor(p_il, p_condicion, typeof(bool));
            p_il.Emit(OpCodes.Brfalse, v_sino);
            p_entonces.Generar(p_il);
            p_il.Emit(OpCodes.Br, v_fin);
            p_il.MarkLabel(v_sino);
            p_sino?.Generar(p_il);
            p_il.MarkLabel(v_fin);
        });

        /// <summary>
        /// With no value, only Ret is emitted, which suits void methods.
        /// </summary>
        public static ISentencia Return(IExpresion p_valor = null) => new SentenciaEmitida(p_il =>
        {
            p_valor?.Generar(p_il);
            p_il.Emit(OpCodes.Ret);
        });

        public static ISentencia Throw(IExpresion p_excepcion) => new SentenciaEmitida(p_il =>
        {
            p_excepcion.Generar(p_il);
            p_il.Emit(OpCodes.Throw);
        });

        /// <summary>
        /// IL allows Rethrow only inside a catch handler.
        /// </summary>
        public static ISentencia Rethrow() => new SentenciaEmitida(p_il => p_il.Emit(OpCodes.Rethrow));

        /// <summary>
        /// The handlers may be passed apart or close the body's own sequence: a Catch opens its
        /// handler wherever it is emitted inside the block.
        /// </summary>
        public static ISentencia Try(ISentencia p_cuerpo, ISentencia p_manejador = null) => new SentenciaEmitida(p_il =>
        {
            // When the body already ends with its Catch, p_manejador may be null and
            // EndExceptionBlock closes that handler.
            p_il.BeginExceptionBlock();
            p_cuerpo.Generar(p_il);
            p_manejador?.Generar(p_il);
            p_il.EndExceptionBlock();
        });

        /// <summary>
        /// The exception variable and the handler are built once, when Catch is called rather than
        /// when it is emitted, and the handler receives the variable as an expression.
        /// </summary>
        public static ISentencia Catch<TExcepcion>(Func<IExpresion, ISentencia> p_manejador) where TExcepcion : Exception
        {
            var v_excepcion = new Variable(typeof(TExcepcion));
            var v_manejador = p_manejador(v_excepcion);
            return new SentenciaEmitida(p_il =>
            {
                p_il.BeginCatchBlock(typeof(TExcepcion));
                // The caught exception is already on the stack.
                v_excepcion.GenerarAsignacion(p_il, new ExpresionEmitida(typeof(TExcepcion), p_ilValor => { }));
                v_manejador.Generar(p_il);
            });
        }

        public static ISentencia Llamada(IExpresion p_instancia, string p_nombre, Type p_tipo, params IExpresion[] p_argumentos) =>
            Descartar(Expresion.Llamada(p_instancia, p_nombre, p_tipo, p_argumentos));

        public static ISentencia Llamada(string p_nombre, Type p_tipo, params IExpresion[] p_argumentos) =>
            Descartar(Expresion.Llamada(p_nombre, p_tipo, p_argumentos));

        /// <summary>
        /// Pops any non-void result so the statement keeps the stack unchanged.
        /// </summary>
        static ISentencia Descartar(IExpresion p_valor) => new SentenciaEmitida(p_il =>
        {
            p_valor.Generar(p_il);
            if (p_valor.Tipo != typeof(void))
                p_il.Emit(OpCodes.Pop);
        });
    }
}
