using System.Collections.Generic;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Lista de subreportes de un reporte.
    /// </summary>
    public class SubReportes : List<SubReporte>
    {
        /// <summary>
        /// Constructor genérico, lista vacía.
        /// </summary>
        public SubReportes()
        {
        }

        /// <summary>
        /// Construye la lista con todos los registros del conjunto de resultados actual de <paramref name="reader"/>.
        /// </summary>
        public SubReportes(DbDataReader reader)
        {
            while (reader.Read())
                Add(new SubReporte(reader));
        }
    }
}
