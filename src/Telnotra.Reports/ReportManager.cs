using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Telnotra.Data;
using Telnotra.Data.Wrappers;
using Telnotra.Entities;
using Telnotra.Exceptions;
using Telnotra.Reports.Data;
using Telnotra.Reports.Properties;
using Telnotra.Security;

namespace Telnotra.Reports
{
    /// <summary>
    /// Clase que permite administrar los reportes del sistema.
    /// También permite guardar, eliminar, editar y preprocesar los reportes.
    /// </summary>
    public class ReportManager
    {
        /// <summary>
        /// Constructor genérico.
        /// </summary>
        public ReportManager()
            : base()
        {
        }

        /// <summary>
        /// Guarda los datos de un reporte en el repositorio de información correspondiente.
        /// </summary>
        /// <param name="reporte">Datos del reporte a guardar.</param>
        public static bool GuardarReporte(Reporte reporte)
        {
            // Read before the transaction opens, so a missing session throws before any connection
            // is used.
            uint id;
            bool res = false, found = false;
            Parametros lastParams;
            SubReportes lastSubReports;
            uint idUsuario = ObtenerIdEmpleadoEnSesion();

            using (TransactionWrapper tw = new TransactionWrapper(DAReportes.ConnectionStringName))
            {
                DbConnection conn = tw.Connection;
                DbTransaction trans = tw.Transaction;
                // Captured before the save. Whatever Guardar leaves in reporte.Parametros and
                // reporte.SubReportes is then treated as the stored set and compared against these
                // lists by Id.
                lastParams = reporte.Parametros;
                lastSubReports = reporte.SubReportes;

                reporte.ModificadoPor = idUsuario;
                if (DAReportes.Guardar(reporte, conn, trans, true))
                {
                    id = reporte.Id;
                    found = false;

                    // A null list leaves stored parameters untouched. An empty list deletes every
                    // one of them.
                    if (lastParams != null)
                    {
                        // Deletion runs before the saves below, and only for stored Ids that are
                        // absent from the caller's list.
                        foreach (Parametro p in reporte.Parametros)
                        {
                            id = p.Id;
                            found = false;
                            foreach (Parametro l in lastParams)
                            {
                                if (id == l.Id)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                DAReportes.EliminarParametro(id, conn, trans);
                            }
                        }

                        // Every kept or new parameter is re-linked to the report's Id and stamped
                        // with the session user.
                        foreach (Parametro p in lastParams)
                        {
                            p.IdReporte = reporte.Id;
                            p.ModificadoPor = idUsuario;
                            DAReportes.Guardar(p, conn, trans);
                        }
                        // Restores the caller's list, so the report object ends up holding what
                        // was just saved.
                        reporte.Parametros = lastParams;
                    }

                    // Same rules as parameters: null skips, empty removes all stored subreports.
                    if (lastSubReports != null)
                    {
                        foreach (SubReporte p in reporte.SubReportes)
                        {
                            id = p.Id;
                            found = false;
                            foreach (SubReporte l in lastSubReports)
                            {
                                if (id == l.Id)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                DAReportes.EliminarSubreporte(id, conn, trans);
                            }
                        }

                        foreach (SubReporte p in lastSubReports)
                        {
                            p.IdReporte = reporte.Id;
                            p.ModificadoPor = idUsuario;
                            DAReportes.Guardar(p, conn, trans);
                        }
                        reporte.SubReportes = lastSubReports;
                    }
                    res = true;
                }
                // Reached whether or not the report row was saved. The result reports that save,
                // not the commit.
                tw.Commit();
            }
            return res;
        }

        /// <summary>
        /// Obtiene el empleado en sesión, en caso de no existir una sesión válida arroja una excepción de seguridad.
        /// </summary>
        /// <returns>Identificador del empleado en sesión.</returns>
        public static uint ObtenerIdEmpleadoEnSesion()
        {
            // A missing passport throws instead of returning a zero Id.
            TelnotraPassport passport = TelnotraMembershipManager.GetCurrentPassport();
            if (passport == null)
            {
                throw new TelnotraSecurityException(Resources.SinAutenticar);
            }
            return passport.UserId;
        }

        /// <summary>
        /// Recupera los datos de un reporte dado su identificador.
        /// </summary>
        /// <param name="id">Identificador del reporte a recuperar.</param>
        /// <returns>Datos del reporte solicitado, null en caso de no localizarlos.</returns>
        public static Reporte ObtenerReporte(uint id)
        {
            return DAReportes.Obtener(id, null);
        }

        /// <summary>
        /// Recupera los datos de un reporte con base a su identificador.
        /// </summary>
        /// <param name="registro">Reporte a localizar.</param>
        public static bool ObtenerReporte(Reporte registro)
        {
            return DAReportes.ObtenerPorId(registro, null);
        }

        /// <summary>
        /// Recupera los datos de un reporte con base a su nombre.
        /// </summary>
        /// <param name="nombre">Nombre del reporte a localizar.</param>
        /// <returns>Datos del reporte solicitado, null en caso de no localizarlos.</returns>
        public static Reporte ObtenerReporte(String nombre)
        {
            return DAReportes.Obtener(nombre, null);
        }

        /// <summary>
        /// Recupera los reportes con base a su estatus.
        /// </summary>
        /// <returns>Datos de los reportes solicitados, vacía en caso de no localizarlos.</returns>
        public static Reportes ObtenerReportes(StatusReporte status=StatusReporte.Todos)
        {
            return DAReportes.Obtener(status, null);
        }

        /// <summary>
        /// Procesa uno a uno los parámetros y asigna todos aquellos cuyo tipo de datos sea lista de valores.
        /// </summary>
        /// <param name="parametros">Parámetros a procesar con listas de valores.</param>
        private static void ProcesarParametros(Parametros parametros)
        {
            String idCatalogoValoresCampo=String.Empty;
            int i = 0;
            StringBuilder sbValores = new StringBuilder(250);
            
            foreach (Parametro parametro in parametros)
            {
                // Only list-of-values parameters are expanded. For these, Valor must be non-null
                // and holds a catalogue id.
                if(parametro.TipoCampo != TipoCampo.FormFieldValues)
                {
                    continue;
                }
                idCatalogoValoresCampo = parametro.Valor.ToString();
                ValoresCampo valoresCampo = DAValoresCampo.ObtenerValores(idCatalogoValoresCampo, null);
                // The builder is shared across parameters, so it is cleared for each one.
                sbValores.Length = 0;
                i = 0;
                foreach(ValorCampo valorCampo in valoresCampo)
                {
                    if(i>0) {sbValores.Append("|");}
                    // Values (1, "Alta") and (2, "Baja") give "1:Alta|2:Baja".
                    sbValores.AppendFormat("{0}:{1}", valorCampo.Valor, valorCampo.Nombre);
                    i++;
                }
                // An empty catalogue leaves Valor as the catalogue id.
                if(i>0)
                {
                    parametro.Valor = sbValores.ToString();
                }
            }
        }

        /// <summary>
        /// Preprocesa un reporte, delegando a la base de datos la creación del conjunto de datos respectivo.
        /// </summary>
        /// <param name="reporte">Reporte a preprocesar.</param>
        /// <returns>Conjunto de datos completo.</returns>
        public static DataSet ProcesarReporte(Reporte reporte)
        {
            // Reloaded from the store so status and definition come from the saved copy. Only the
            // caller's Parametros are used.
            Reporte r = DAReportes.Obtener(reporte.Id, null);

            if(r == null)
            {
                throw new TelnotraSecurityException(Resources.ReporteNoLocalizado);
            }

            if(r.Status == StatusReporte.Deshabilitado)
            {
                throw new TelnotraSecurityException(Resources.ReporteNoDisponible);
            }

            // The session check runs after both status checks, so an unknown or disabled report
            // throws before a missing session is detected.
            return DAReportes.ProcesarReporte(r, reporte.Parametros, ObtenerIdEmpleadoEnSesion(), null);
        }
    }
}
