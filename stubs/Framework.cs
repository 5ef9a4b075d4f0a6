// Reemplazo pequeño de otras piezas del framework Telnotra, que no se puede obtener: la excepción de seguridad,
// la lectura de appSettings y los valores de campo (Telnotra.Entities, DAValoresCampo), que solo usa
// ReportManager.ProcesarParametros. Su procedimiento ValoresCampo_ObtenerPorCatalogo es de la base del framework,
// no del esquema de reportes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using Telnotra.Data.Commands;
using Telnotra.Entities;

namespace Telnotra.Exceptions
{
    public class TelnotraSecurityException : Exception
    {
        public TelnotraSecurityException(String message)
            : base(message)
        {
        }
    }
}

namespace Telnotra.Configuration
{
    public static class ConfigHelper
    {
        /// <summary>
        /// Valor de <paramref name="key"/> en appSettings.
        /// </summary>
        public static String GetString(String key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}

namespace Telnotra.Entities
{
    public class ValorCampo
    {
        public ValorCampo(DbDataReader reader)
        {
            Valor = Convert.ToString(reader["Valor"]);
            Nombre = Convert.ToString(reader["Nombre"]);
        }

        public String Valor { get; private set; }

        public String Nombre { get; private set; }
    }

    public class ValoresCampo : List<ValorCampo>
    {
        public ValoresCampo(DbDataReader reader)
        {
            while (reader.Read())
                Add(new ValorCampo(reader));
        }
    }
}

namespace Telnotra.Data
{
    public static class DAValoresCampo
    {
        /// <summary>
        /// Nombre de la cadena de conexión del framework.
        /// </summary>
        public const String ConnectionStringName = "Telnotra";

        /// <summary>
        /// Valores del catálogo <paramref name="idCatalogo"/>.
        /// </summary>
        public static ValoresCampo ObtenerValores(String idCatalogo, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("ValoresCampo.ObtenerPorCatalogo");
            command["P_IdCatalogo"] = idCatalogo;

            return command.GetCollection(ConnectionStringName, typeof(ValoresCampo), conexion) as ValoresCampo;
        }
    }
}
