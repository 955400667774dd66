using System.Data;

namespace Funcion
{
    public class Config
    {
        /// <summary>
        /// Switches the header and row trace lines of the generated methods.
        /// </summary>
        public bool Traza { get; set; }
    }

    /// <summary>
    /// Element type of SQL queries that hand out the live reader instead of copying its columns.
    /// </summary>
    public interface IProxyDataRecord
    {
        IDataRecord Registro { get; }
    }
}
