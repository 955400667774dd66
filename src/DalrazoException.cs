/*
 * Exception that carries, besides its message, the name of the database routine that failed.
 */
using System;

namespace Dalrazo.Bd
{
    public class DalrazoException : Exception
    {
        public DalrazoException(string p_mensaje, string p_funcion) : base(p_mensaje)
        {
            Funcion = p_funcion;
        }

        public string Funcion { get; }
    }
}
