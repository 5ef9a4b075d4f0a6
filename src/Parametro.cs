using System;
using System.Data.Common;

namespace Telnotra.Reports
{
    /// <summary>
    /// Parámetro de un reporte.
    /// </summary>
    public class Parametro
    {
        /// <summary>
        /// Constructor genérico.
        /// </summary>
        public Parametro()
        {
        }

        /// <summary>
        /// Construye el parámetro con el registro actual de <paramref name="reader"/>.
        /// </summary>
        public Parametro(DbDataReader reader)
        {
            Extract(reader);
        }

        public UInt32 Id { get; set; }

        public UInt32 IdReporte { get; set; }

        /// <summary>
        /// Nombre del parámetro en la consulta, o de la columna a la que se aplica el cálculo.
        /// </summary>
        public String Nombre { get; set; }

        public String Descripcion { get; set; }

        public String Titulo { get; set; }

        public UInt32 Orden { get; set; }

        /// <summary>
        /// Valor del parámetro, el inicial de un rango; para un <see cref="TipoParametro.Objeto"/>, el permiso a verificar.
        /// </summary>
        public Object Valor { get; set; }

        /// <summary>
        /// Valor final de un rango; no se guarda.
        /// </summary>
        public Object Valor2 { get; set; }

        /// <summary>
        /// Texto que se muestra en lugar del valor; no se guarda.
        /// </summary>
        public String Texto { get; set; }

        public String Argumentos { get; set; }

        public String Campos { get; set; }

        public TipoParametro Tipo { get; set; }

        public TipoDato TipoDato { get; set; }

        public TipoValor TipoValor { get; set; }

        public TipoCalculo TipoCalculo { get; set; }

        public TipoCampo TipoCampo { get; set; }

        public StatusReporte Status { get; set; }

        /// <summary>
        /// Identificador del usuario que guardó el parámetro.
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
            Descripcion = reader["Descripcion"] as String;
            Titulo = reader["Titulo"] as String;
            Orden = Convert.ToUInt32(reader["Orden"]);
            Valor = reader["Valor"] as String;
            Argumentos = reader["Argumentos"] as String;
            Campos = reader["Campos"] as String;
            Tipo = TipoParametroHelper.Parse(reader["CveTipo"] as String);
            TipoDato = TipoDatoHelper.Parse(reader["CveDato"] as String);
            TipoValor = TipoValorHelper.Parse(reader["CveValor"] as String);
            TipoCalculo = TipoCalculoHelper.Parse(reader["CveCalculo"] as String);
            TipoCampo = TipoCampoHelper.Parse(reader["CveCampo"] as String);
            Status = StatusReporteHelper.Parse(reader["CveStatus"] as String);
            ModificadoPor = Convert.ToUInt32(reader["ModificadoPor"]);
        }
    }
}
