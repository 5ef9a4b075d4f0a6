using System;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Subreporte: la presentación de uno de los conjuntos de resultados de la consulta del reporte.
    /// </summary>
    public class SubReporte
    {
        /// <summary>
        /// Constructor genérico.
        /// </summary>
        public SubReporte()
        {
        }

        /// <summary>
        /// Construye el subreporte con el registro actual de <paramref name="reader"/>.
        /// </summary>
        public SubReporte(DbDataReader reader)
        {
            Extract(reader);
        }

        public UInt32 Id { get; set; }

        public UInt32 IdReporte { get; set; }

        public String Nombre { get; set; }

        public String Titulo { get; set; }

        /// <summary>
        /// Agrupación de los registros en Excel, en lugar de la del reporte: campo:valor|subgrupo.
        /// </summary>
        public String Grupos { get; set; }

        public Posicion Posicion { get; set; }

        public TipoOrientacion Orientacion { get; set; }

        public LogicalReporte Totales { get; set; }

        public StatusReporte Status { get; set; }

        /// <summary>
        /// Identificador del usuario que guardó el subreporte.
        /// </summary>
        public UInt32 ModificadoPor { get; set; }

        /// <summary>
        /// Asigna los datos del registro actual de <paramref name="reader"/>.
        /// </summary>
        public void Extract(DbDataReader reader)
        {
            Id = Convert.ToUInt32(reader["Id"]);
            IdReporte = Convert.ToUInt32(reader["IdReporte"]);
            Nombre = reader["Nombre"] as String;
            Titulo = reader["Titulo"] as String;
            Grupos = reader["Grupos"] as String;
            Posicion = PosicionHelper.Parse(reader["CvePosicion"] as String);
            Orientacion = TipoOrientacionHelper.Parse(reader["CveOrientacion"] as String);
            Totales = LogicalReporteHelper.Parse(reader["CveTotales"] as String);
            Status = StatusReporteHelper.Parse(reader["CveStatus"] as String);
            ModificadoPor = Convert.ToUInt32(reader["ModificadoPor"]);
        }
    }
}
