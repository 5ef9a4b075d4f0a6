using System;
using System.Configuration;

namespace Telnotra.Configuration
{
    /// <summary>
    /// Manejador de la sección de configuración personalizada correspondiente a los reportes.
    /// </summary>
    public sealed class TelnotraReportsSectionHandler : ConfigurationSection
    {
        /// <summary>
        /// Nombre de la sección.
        /// </summary>
        public const String SECTIONNAME = "telnotra/reports";

        /// <summary>
        /// Nombre del rol al que se le asignan todos los privilegios.
        /// </summary>
        [ConfigurationProperty("administratorRole", DefaultValue = "ADMINISTRATOR", IsRequired = false)]
        [StringValidator(InvalidCharacters = "~!@#$%^&*()[]{};'|\\", MinLength = 1, MaxLength = 255)]
        public String AdministratorRoleName
        {
            // The "as" cast gives null rather than throwing if the stored value is not a string.
            get { return this["administratorRole"] as String; }
            set { this["administratorRole"] = value; }
        }

        /// <summary>
        /// Nombre de la cadena de conexión a utilizar.
        /// </summary>
        [ConfigurationProperty("connectionString", DefaultValue = "Reports", IsRequired = false)]
        [StringValidator(InvalidCharacters = "~!@#$%^&*()[]{};'|\\", MinLength = 1, MaxLength = 255)]
        public String ConnectionStringName
        {
            get { return this["connectionString"] as String; }
            set { this["connectionString"] = value; }
        }

        /// <summary>
        /// Obtiene la configuración del sistema actual.
        /// </summary>
        public static TelnotraReportsSectionHandler Current
        {
            get
            {
                // Null when the section is missing or is registered with another handler type.
                return ConfigurationManager.GetSection(TelnotraReportsSectionHandler.SECTIONNAME) as TelnotraReportsSectionHandler;
            }
        }
    }
}
