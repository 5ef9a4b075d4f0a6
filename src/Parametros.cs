using System.Collections.Generic;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Lista de parámetros de un reporte.
    /// </summary>
    public class Parametros : List<Parametro>
    {
        /// <summary>
        /// Constructor genérico, lista vacía.
        /// </summary>
        public Parametros()
        {
        }

        /// <summary>
        /// Construye la lista con todos los registros del conjunto de resultados actual de <paramref name="reader"/>.
        /// </summary>
        public Parametros(DbDataReader reader)
        {
            while (reader.Read())
                Add(new Parametro(reader));
        }
    }
}
