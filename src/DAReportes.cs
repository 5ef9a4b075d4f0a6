using System;
using System.Data;
using System.Data.Common;
using Telnotra.Configuration;
using Telnotra.Data;
using Telnotra.Data.Commands;
using Telnotra.Data.Wrappers;
using Telnotra.Security;

namespace Telnotra.Reports.Data
{
    public class DAReportes
    {
        /// <summary>
        /// Nombre de la cadena de conexión a ser utilizada en esta capa
        /// </summary>
        public static String ConnectionStringName
        {
            get
            {
                // Every data call in this class resolves its connection name through this
                // property.
                return TelnotraReportsSectionHandler.Current.ConnectionStringName;
            }
        }

        /// <summary>
        /// Elimina un parametro de un reporte.
        /// </summary>
        /// <param name="id">Id del parametro.</param>
        /// <param name="conexion">Connection a utilizar, en caso de ser nulo genera una nueva.</param>
        /// <param name="transaccion">Transaccion a utilizar, no aplica el Commit en caso de existir esta.</param>
        /// <returns>Verdadero si pudo eliminar el parametro, falso en caso contrario.</returns>
        public static Boolean EliminarParametro(UInt32 id, DbConnection conexion = null, DbTransaction transaccion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteParametros.Eliminar");
            command["P_Id"] = id;

            // The result is whatever TryCommit reports. Per the parameter docs, a caller-supplied
            // transaction is not committed here.
            return command.TryCommit(ConnectionStringName, conexion, transaccion);
        }

        /// <summary>
        /// Elimina un subreporte de un reporte.
        /// </summary>
        /// <param name="id">Id del subreporte.</param>
        /// <param name="conexion">Connection a utilizar, en caso de ser nulo genera una nueva.</param>
        /// <param name="transaccion">Transaccion a utilizar, no aplica el Commit en caso de existir esta.</param>
        /// <returns>Verdadero si pudo eliminar el subreporte, falso en caso contrario.</returns>
        public static Boolean EliminarSubreporte(UInt32 id, DbConnection conexion = null, DbTransaction transaccion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteSubreportes.Eliminar");
            command["P_Id"] = id;

            return command.TryCommit(ConnectionStringName, conexion, transaccion);
        }

        /// <summary>
        /// Guarda <paramref name="registro"/> en la fuente de datos o lo actualiza.
        /// </summary>
        /// <param name="registro">Registro a guardar.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <param name="transaccion">Transaccion a utilizar, en caso de ser nula no aplica el <see cref="DbTransaction.Commit"/> y <see cref="DbTransaction.Dispose"/>.</param>
        /// <returns>Verdadero si pudo guardar los cambios, falso en caso contraio.</returns>
        public static Boolean Guardar(Reporte registro, DbConnection conexion = null, DbTransaction transaccion = null, Boolean obtenerDetalle = true)
        {
            Command command = CommandsHelper.GetCommand("Reportes.Guardar");
            command["P_Id"] = registro.Id;
            command["P_Nombre"] = registro.Nombre;
            command["P_Titulo"] = registro.Titulo;
            // Blank or whitespace-only groups are stored as NULL, not as an empty string.
            command["P_Grupos"] = String.IsNullOrWhiteSpace(registro.Grupos) ? DBNull.Value : registro.Grupos as Object;
            command["P_Consulta"] = registro.Consulta;
            command["P_CveOrientacion"] = TipoOrientacionHelper.ToString(registro.Orientacion);
            command["P_CveTotales"] = LogicalReporteHelper.ToString(registro.Totales);
            command["P_CveStatus"] = StatusReporteHelper.ToString(registro.Status);
            command["P_Usuario"] = registro.ModificadoPor;

            Boolean answer = false;

            using (TransactionWrapper wrapper = new TransactionWrapper(ConnectionStringName, conexion, transaccion))
            {
                // The stored procedure returns the saved id through P_Id. A value of 0 is taken as
                // a failed save.
                UInt32 id = command.GetUInt(wrapper, "P_Id");

                // Without detail, the result only reports whether an id came back. registro.Id is
                // not updated in that case, so a new record keeps its old Id.
                if (!obtenerDetalle)
                {
                    answer = (id != 0);
                }
                else if (id != 0)
                {
                    registro.Id = id;
                    // The record is reloaded on the wrapper's connection before Commit. This
                    // refreshes it, with its parameters and subreports, from the same session that
                    // wrote it.
                    answer = ObtenerPorId(registro, wrapper.Connection);
                }

                // Reached even when the id is 0. Per the parameter docs, a caller-supplied
                // transaction is not committed here.
                wrapper.Commit();
            }

            return answer;
        }

        /// <summary>
        /// Guarda <paramref name="registro"/> en la fuente de datos o lo actualiza.
        /// </summary>
        /// <param name="registro">Registro a guardar.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <param name="transaccion">Transaccion a utilizar, en caso de ser nula no aplica el <see cref="DbTransaction.Commit"/> y <see cref="DbTransaction.Dispose"/>.</param>
        /// <returns>Verdadero si pudo guardar los cambios, falso en caso contraio.</returns>
        public static Boolean Guardar(Parametro registro, DbConnection conexion = null, DbTransaction transaccion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteParametros.Guardar");
            command["P_Id"] = registro.Id;
            command["P_IdReporte"] = registro.IdReporte;
            command["P_Nombre"] = registro.Nombre;
            command["P_Descripcion"] = registro.Descripcion;
            command["P_Titulo"] = registro.Titulo;
            command["P_Orden"] = registro.Orden;
            command["P_Valor"] = registro.Valor;
            command["P_Argumentos"] = registro.Argumentos;
            command["P_Campos"] = registro.Campos;
            command["P_CveTipo"] = TipoParametroHelper.ToString(registro.Tipo);
            command["P_CveDato"] = TipoDatoHelper.ToString(registro.TipoDato);
            command["P_CveValor"] = TipoValorHelper.ToString(registro.TipoValor);
            command["P_CveCalculo"] = TipoCalculoHelper.ToString(registro.TipoCalculo);
            command["P_CveCampo"] = TipoCampoHelper.ToString(registro.TipoCampo);
            command["P_CveStatus"] = StatusReporteHelper.ToString(registro.Status);
            command["P_Usuario"] = registro.ModificadoPor;

            Boolean answer = false;

            using (TransactionWrapper wrapper = new TransactionWrapper(ConnectionStringName, conexion, transaccion))
            {
                // A value of 0 is taken as a failed save. On success, registro is refilled from
                // the data source, and the result is whether that reload found the row.
                UInt32 id = command.GetUInt(wrapper, "P_Id");
                if (id != 0)
                {
                    registro.Id = id;
                    answer = ObtenerParametro(registro, wrapper.Connection);
                }

                wrapper.Commit();
            }

            return answer;
        }

        /// <summary>
        /// Guarda <paramref name="registro"/> en la fuente de datos o lo actualiza.
        /// </summary>
        /// <param name="registro">Registro a guardar.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <param name="transaccion">Transaccion a utilizar, en caso de ser nula no aplica el <see cref="DbTransaction.Commit"/> y <see cref="DbTransaction.Dispose"/>.</param>
        /// <returns>Verdadero si pudo guardar los cambios, falso en caso contraio.</returns>
        public static Boolean Guardar(SubReporte registro, DbConnection conexion = null, DbTransaction transaccion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteSubreportes.Guardar");
            command["P_Id"] = registro.Id;
            command["P_IdReporte"] = registro.IdReporte;
            command["P_Nombre"] = registro.Nombre;
            command["P_Titulo"] = registro.Titulo;
            // Blank or whitespace-only groups are stored as NULL, not as an empty string.
            command["P_Grupos"] = String.IsNullOrWhiteSpace(registro.Grupos) ? DBNull.Value : registro.Grupos as Object;
            command["P_CvePosicion"] = PosicionHelper.ToString(registro.Posicion);
            command["P_CveOrientacion"] = TipoOrientacionHelper.ToString(registro.Orientacion);
            command["P_CveTotales"] = LogicalReporteHelper.ToString(registro.Totales);
            command["P_CveStatus"] = StatusReporteHelper.ToString(registro.Status);
            command["P_Usuario"] = registro.ModificadoPor;
            
            Boolean answer = false;

            using (TransactionWrapper wrapper = new TransactionWrapper(ConnectionStringName, conexion, transaccion))
            {
                // A value of 0 is taken as a failed save. On success, registro is refilled from
                // the data source, and the result is whether that reload found the row.
                UInt32 id = command.GetUInt(wrapper, "P_Id");

                if (id != 0)
                {
                    registro.Id = id;
                    answer = ObtenerSubreporte(registro, wrapper.Connection);
                }

                wrapper.Commit();
            }

            return answer;
        }

        /// <summary>
        /// Returns null when no row matches. Only the first row of the first result set is read.
        /// </summary>
        public static Reporte Obtener(UInt32 id, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("Reportes.ObtenerPorId");
            command["P_Id"] = id;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                {
                    Reporte answer = new Reporte(reader);

                    // The second result set holds the parameters and the third holds the
                    // subreports. A missing set leaves that collection as the Reporte constructor
                    // built it.
                    if (reader.NextResult())
                        answer.Parametros = new Parametros(reader);

                    if (reader.NextResult())
                        answer.SubReportes = new SubReportes(reader);

                    return answer;
                }
            }

            return null;
        }

        /// <summary>
        /// Same layout as the lookup by id, keyed on the report name. Returns null when no row
        /// matches.
        /// </summary>
        public static Reporte Obtener(String nombre, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("Reportes.ObtenerPorNombre");
            command["P_Nombre"] = nombre;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                {
                    Reporte answer = new Reporte(reader);

                    if (reader.NextResult())
                        answer.Parametros = new Parametros(reader);

                    if (reader.NextResult())
                        answer.SubReportes = new SubReportes(reader);

                    return answer;
                }
            }

            return null;
        }

        /// <summary>
        /// The status is converted to its stored key and passed as the filter. The procedure
        /// decides how the default Ninguno is treated.
        /// </summary>
        public static Reportes Obtener(StatusReporte status = StatusReporte.Ninguno, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("Reportes.Obtener");
            command["P_CveStatus"] = StatusReporteHelper.ToString(status);

            return command.GetCollection(ConnectionStringName, typeof(Reportes), conexion) as Reportes;
        }

        public static Parametro ObtenerParametro(UInt32 id, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteParametros.ObtenerPorId");
            command["P_Id"] = id;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                    return new Parametro(reader);
            }

            return null;
        }

        /// <summary>
        /// Obtiene un registro singular en base a <paramref name="registro"/>.
        /// </summary>
        /// <param name="registro">Registro.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <returns>Verdadero si pudo obtener un registro, falso en caso contrario.</returns>
        public static Boolean ObtenerParametro(Parametro registro, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteParametros.ObtenerPorId");
            command["P_Id"] = registro.Id;

            Boolean answer = false;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                {
                    registro.Extract(reader);
                    answer = true;
                }
            }
            
            return answer; 
        }

        /// <summary>
        /// Obtiene un registro singular en base a <paramref name="registro"/>.
        /// </summary>
        /// <param name="registro">Registro.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <returns>Verdadero si pudo obtener un registro, falso en caso contrario.</returns>
        public static Boolean ObtenerPorId(Reporte registro, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("Reportes.ObtenerPorId");
            command["P_Id"] = registro.Id;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                {
                    registro.Extract(reader);

                    // Same result-set order as Obtener: the parameters come second and the
                    // subreports third.
                    if (reader.NextResult())
                        registro.Parametros = new Parametros(reader);

                    if (reader.NextResult())
                        registro.SubReportes = new SubReportes(reader);

                    return true;
                }
            }

            return false;
        }

        public static SubReporte ObtenerSubreporte(UInt32 id, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteSubreportes.ObtenerPorId");
            command["P_Id"] = id;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                    return new SubReporte(reader);
            }

            return null;
        }

        /// <summary>
        /// Obtiene un registro singular en base a <paramref name="registro"/>.
        /// </summary>
        /// <param name="registro">Registro.</param>
        /// <param name="conexion">Conexion a utilizar, en caso de ser nula genera una nueva.</param>
        /// <returns>Verdadero si pudo obtener un registro, falso en caso contrario.</returns>
        public static Boolean ObtenerSubreporte(SubReporte registro, DbConnection conexion = null)
        {
            Command command = CommandsHelper.GetCommand("ReporteSubreportes.ObtenerPorId");
            command["P_Id"] = registro.Id;

            Boolean answer = false;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, command))
            {
                if (reader.Read())
                {
                    registro.Extract(reader);
                    answer = true;
                }
            }

            return answer;
        }

        /// <summary>
        /// Runs the report's stored query text as a plain-text command and returns every result set
        /// in a DataSet. Only active Lista and Objeto parameters are bound here; other parameter
        /// types are never added to the command.
        /// </summary>
        public static DataSet ProcesarReporte(Reporte reporte, Parametros parametros, UInt32 idUsuario, DbConnection conexion = null)
        {
            Command command = CommandsHelper.CreateCommand("ProcesarReporte", reporte.Consulta, CommandType.Text);
            // Replaces the command's default timeout, because the report query comes from stored
            // text and may run long.
            command.Timeout = 3000;

            // A null reporte.Parametros throws here. So does a null parametros when an active
            // Lista parameter is reached.
            foreach (Parametro parametroDefinicion in reporte.Parametros)
            {
                if (parametroDefinicion.Status == StatusReporte.Inactivo)
                    continue;

                if (parametroDefinicion.Tipo == TipoParametro.Lista || parametroDefinicion.Tipo == TipoParametro.Objeto)
                {
                    // An Objeto parameter takes no user input. Its Valor is read as a permit name
                    // and bound as a Boolean stating whether the current principal may use it. If
                    // Valor is not a string, the permit name passed on is null.
                    if (parametroDefinicion.Tipo == TipoParametro.Objeto)
                    {
                        command[parametroDefinicion.Nombre] = VerificarPermiso(parametroDefinicion.Valor as String);
                        continue;
                    }

                    Parametro parametroUsuario = null;

                    // Matching ignores case and the first match wins. So a user value named
                    // "fecha" fills the definition "Fecha", and any later duplicate is ignored.
                    foreach (Parametro parametro in parametros)
                    {
                        if (String.Compare(parametroDefinicion.Nombre, parametro.Nombre, true) == 0)
                        {
                            parametroUsuario = parametro;
                            break;
                        }
                    }

                    // With no user value, the definition's own Valor is used as the default.
                    if (parametroUsuario == null)
                        parametroUsuario = parametroDefinicion;

                    if (parametroDefinicion.TipoValor != TipoValor.Rango)
                    {
                        command[parametroDefinicion.Nombre] = parametroUsuario.Valor;
                        continue;
                    }

                    // A range binds two parameters, named after the definition plus "1" and "2".
                    // For example, "Fecha" becomes "Fecha1" and "Fecha2". A missing Valor2 repeats
                    // Valor, which makes the range a single value.
                    command[parametroDefinicion.Nombre + "1"] = parametroUsuario.Valor;
                    command[parametroDefinicion.Nombre + "2"] = parametroUsuario.Valor2 != null ? parametroUsuario.Valor2 : parametroUsuario.Valor;
                }
            }

            // Bound after the loop, so it overwrites any definition parameter also named
            // "IdUsuario".
            command["IdUsuario"] = idUsuario;

            using (ConnectionWrapper wrapper = new ConnectionWrapper(ConnectionStringName, conexion))
                return SqlHelper.ExecuteDataset(wrapper, command);
        }

        /// <summary>
        /// Returns false when there is no current principal or it is not valid. Otherwise it grants
        /// access to administrators, to holders of the permit, or to members of the administrator
        /// role named in the reports configuration.
        /// </summary>
        private static Boolean VerificarPermiso(string permiso)
        {
            var principal = TelnotraMembershipManager.GetCurrentPrincipal();

            if (principal == null || !principal.IsValid)
                return false;

            return principal.IsAdministrator || principal.Passport.HasPermit(permiso) 
                || principal.IsInRole(TelnotraReportsSectionHandler.Current.AdministratorRoleName);
        }
    }
}
