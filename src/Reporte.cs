using System;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Definición de un reporte: su consulta, sus parámetros y sus subreportes.
    /// </summary>
    public class Reporte
    {
        /// <summary>
        /// Constructor genérico, con parámetros y subreportes vacíos.
        /// </summary>
        public Reporte()
        {
            Parametros = new Parametros();
            SubReportes = new SubReportes();
        }

        /// <summary>
        /// Construye el reporte con el registro actual de <paramref name="reader"/>.
        /// </summary>
        public Reporte(DbDataReader reader)
            : this()
        {
            Extract(reader);
        }

        public UInt32 Id { get; set; }

        public String Nombre { get; set; }

        public String Titulo { get; set; }

        /// <summary>
        /// Agrupación de los registros en Excel: campo:valor|subgrupo.
        /// </summary>
        public String Grupos { get; set; }

        /// <summary>
        /// Consulta SQL que genera un conjunto de resultados por tabla.
        /// </summary>
        public String Consulta { get; set; }

        public TipoOrientacion Orientacion { get; set; }

        public LogicalReporte Totales { get; set; }

        public StatusReporte Status { get; set; }

        /// <summary>
        /// Identificador del usuario que guardó el reporte.
        /// </summary>
        public UInt32 ModificadoPor { get; set; }

        public Parametros Parametros { get; set; }

        public SubReportes SubReportes { get; set; }

        /// <summary>
        /// Asigna los datos del registro actual de <paramref name="reader"/>.
        /// </summary>
        public void Extract(DbDataReader reader)
        {
            Id = Convert.ToUInt32(reader["Id"]);
            Nombre = reader["Nombre"] as String;
            Titulo = reader["Titulo"] as String;
            Grupos = reader["Grupos"] as String;
            Consulta = reader["Consulta"] as String;
            Orientacion = TipoOrientacionHelper.Parse(reader["CveOrientacion"] as String);
            Totales = LogicalReporteHelper.Parse(reader["CveTotales"] as String);
            Status = StatusReporteHelper.Parse(reader["CveStatus"] as String);
            ModificadoPor = Convert.ToUInt32(reader["ModificadoPor"]);
        }
    }
}
