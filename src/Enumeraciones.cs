using System;

namespace Telnotra.Reports
{
    /// <summary>
    /// Estatus de un reporte, de sus parámetros y de sus subreportes.
    /// </summary>
    public enum StatusReporte
    {
        Ninguno,
        Activo,
        Inactivo,
        Deshabilitado,
        Todos
    }

    /// <summary>
    /// Orientación de la página.
    /// </summary>
    public enum TipoOrientacion
    {
        El_Que_Defina_El_Reporte,
        Vertical,
        Apaisado
    }

    /// <summary>
    /// Valor lógico guardado en las columnas de un reporte.
    /// </summary>
    public enum LogicalReporte
    {
        Falso,
        Verdadero
    }

    /// <summary>
    /// Uso de un parámetro: se muestra en el encabezado, se envía a la consulta o define el cálculo de una columna.
    /// </summary>
    public enum TipoParametro
    {
        Parametro,
        Lista,
        Objeto,
        Propiedad
    }

    /// <summary>
    /// Tipo de dato del valor de un parámetro.
    /// </summary>
    public enum TipoDato
    {
        Texto,
        Fecha
    }

    /// <summary>
    /// Un valor único o un rango de valores.
    /// </summary>
    public enum TipoValor
    {
        Unico,
        Rango
    }

    /// <summary>
    /// Cálculo del total de una columna. El orden importa: los cálculos que suman van después de <see cref="Contar_Textos"/>.
    /// </summary>
    public enum TipoCalculo
    {
        Ninguno,
        El_valor_de_la_propiedad,
        Contar_Numeros,
        Contar_Textos,
        Sumar,
        Total,
        Promedio,
        Porcentaje
    }

    /// <summary>
    /// Tipo de campo con el que se captura un parámetro.
    /// </summary>
    public enum TipoCampo
    {
        Ninguno,
        FormFieldValues
    }

    /// <summary>
    /// Posición de un subreporte en el libro de Excel.
    /// </summary>
    public enum Posicion
    {
        Misma_Hoja,
        Nueva_Hoja
    }

    /// <summary>
    /// Convierte una enumeración de y a la clave que se guarda en las columnas Cve...: el nombre del valor.
    /// </summary>
    public abstract class ClaveHelper<T> where T : struct, Enum
    {
        public static String ToString(T valor)
        {
            return valor.ToString();
        }

        public static T Parse(String clave)
        {
            return Enum.Parse<T>(clave, true);
        }
    }

    public class StatusReporteHelper : ClaveHelper<StatusReporte>
    {
    }

    public class TipoOrientacionHelper : ClaveHelper<TipoOrientacion>
    {
    }

    public class LogicalReporteHelper : ClaveHelper<LogicalReporte>
    {
    }

    public class TipoParametroHelper : ClaveHelper<TipoParametro>
    {
    }

    public class TipoDatoHelper : ClaveHelper<TipoDato>
    {
    }

    public class TipoValorHelper : ClaveHelper<TipoValor>
    {
    }

    public class TipoCalculoHelper : ClaveHelper<TipoCalculo>
    {
    }

    public class TipoCampoHelper : ClaveHelper<TipoCampo>
    {
    }

    public class PosicionHelper : ClaveHelper<Posicion>
    {
    }
}
