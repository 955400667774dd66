using System;

namespace Dalrazo.Bd
{
    /// <summary>
    /// Names the stored procedure that a delegate type calls.
    /// </summary>
    [AttributeUsage(AttributeTargets.Delegate)]
    public class NombreAttribute : Attribute
    {
        public NombreAttribute(string p_nombre)
        {
            Nombre = p_nombre;
        }

        public string Nombre { get; }
    }
}
