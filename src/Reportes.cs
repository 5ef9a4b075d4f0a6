using System.Collections.Generic;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Lista de reportes.
    /// </summary>
    public class Reportes : List<Reporte>
    {
        /// <summary>
        /// Constructor genérico, lista vacía.
        /// </summary>
        public Reportes()
        {
        }

        /// <summary>
        /// Construye la lista con todos los registros del conjunto de resultados actual de <paramref name="reader"/>.
        /// </summary>
        public Reportes(DbDataReader reader)
        {
            while (reader.Read())
                Add(new Reporte(reader));
        }
    }
}
