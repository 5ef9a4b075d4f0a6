// Reemplazo pequeño del acceso a datos del framework Telnotra (Telnotra.Data, Telnotra.Data.Commands,
// Telnotra.Data.Wrappers), que no se puede obtener: hace el trabajo real sobre MySqlConnector.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using MySqlConnector;
using Telnotra.Data.Commands;
using Telnotra.Data.Wrappers;

namespace Telnotra.Data.Commands
{
    /// <summary>
    /// Comando con nombre y sus valores, que se ejecuta sobre una conexión.
    /// </summary>
    public class Command
    {
        private readonly Dictionary<String, Object> valores = new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Texto del comando: el nombre del procedimiento o la consulta.
        /// </summary>
        private readonly String texto;

        private readonly CommandType tipo;

        public Command(String texto, CommandType tipo)
        {
            this.texto = texto;
            this.tipo = tipo;
        }

        /// <summary>
        /// Tiempo de espera en segundos.
        /// </summary>
        public Int32 Timeout { get; set; } = 30;

        /// <summary>
        /// Valor del parámetro <paramref name="nombre"/>; un nulo se envía como <see cref="DBNull"/>.
        /// </summary>
        public Object this[String nombre]
        {
            set { valores[nombre] = value ?? DBNull.Value; }
        }

        internal DbCommand Crear(DbConnection conexion, DbTransaction transaccion)
        {
            DbCommand command = conexion.CreateCommand();
            command.CommandText = texto;
            command.CommandType = tipo;
            command.CommandTimeout = Timeout;
            command.Transaction = transaccion;

            foreach (KeyValuePair<String, Object> valor in valores)
            {
                DbParameter parametro = command.CreateParameter();
                parametro.ParameterName = valor.Key;
                parametro.Value = valor.Value;
                command.Parameters.Add(parametro);
            }

            return command;
        }

        /// <summary>
        /// Ejecuta el comando y aplica el Commit si la transacción es propia.
        /// </summary>
        /// <returns>Verdadero si afectó algún registro, falso si no afectó ninguno o falló.</returns>
        public Boolean TryCommit(String connectionStringName, DbConnection conexion = null, DbTransaction transaccion = null)
        {
            try
            {
                using (TransactionWrapper wrapper = new TransactionWrapper(connectionStringName, conexion, transaccion))
                using (DbCommand command = Crear(wrapper.Connection, wrapper.Transaction))
                {
                    Boolean answer = command.ExecuteNonQuery() > 0;
                    wrapper.Commit();
                    return answer;
                }
            }
            catch (DbException)
            {
                return false;
            }
        }

        /// <summary>
        /// Ejecuta el comando y devuelve el valor de salida del parámetro <paramref name="nombre"/>.
        /// </summary>
        public UInt32 GetUInt(TransactionWrapper wrapper, String nombre)
        {
            using (DbCommand command = Crear(wrapper.Connection, wrapper.Transaction))
            {
                DbParameter parametro = command.Parameters[nombre];
                parametro.Direction = ParameterDirection.InputOutput;
                command.ExecuteNonQuery();
                return Convert.ToUInt32(parametro.Value);
            }
        }

        /// <summary>
        /// Ejecuta el comando y construye una colección de tipo <paramref name="tipo"/> con el lector del resultado.
        /// </summary>
        public Object GetCollection(String connectionStringName, Type tipo, DbConnection conexion = null)
        {
            using (ConnectionWrapper wrapper = new ConnectionWrapper(connectionStringName, conexion))
            using (DbDataReader reader = SqlHelper.ExecuteReader(wrapper, this))
            {
                return Activator.CreateInstance(tipo, reader);
            }
        }
    }

    public static class CommandsHelper
    {
        /// <summary>
        /// Comando del procedimiento almacenado que corresponde a <paramref name="nombre"/> ("Reportes.Guardar" -> Reportes_Guardar).
        /// </summary>
        public static Command GetCommand(String nombre)
        {
            return new Command(nombre.Replace('.', '_'), CommandType.StoredProcedure);
        }

        public static Command CreateCommand(String nombre, String texto, CommandType tipo)
        {
            return new Command(texto, tipo);
        }
    }
}

namespace Telnotra.Data
{
    public static class SqlHelper
    {
        public static DbDataReader ExecuteReader(ConnectionWrapper wrapper, Command command)
        {
            return command.Crear(wrapper.Connection, null).ExecuteReader();
        }

        /// <summary>
        /// Ejecuta el comando y devuelve una tabla por cada conjunto de resultados.
        /// </summary>
        public static DataSet ExecuteDataset(ConnectionWrapper wrapper, Command command)
        {
            DataSet answer = new DataSet();
            DbDataAdapter adapter = DbProviderFactories.GetFactory(wrapper.Connection).CreateDataAdapter();
            adapter.SelectCommand = command.Crear(wrapper.Connection, null);
            adapter.Fill(answer);
            return answer;
        }
    }
}

namespace Telnotra.Data.Wrappers
{
    /// <summary>
    /// Conexión abierta: la recibida, o una nueva con la cadena de conexión de nombre dado, que se cierra al final.
    /// </summary>
    public class ConnectionWrapper : IDisposable
    {
        private readonly Boolean propia;

        public ConnectionWrapper(String connectionStringName, DbConnection conexion = null)
        {
            propia = conexion == null;
            Connection = conexion ?? new MySqlConnection(ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString);

            if (Connection.State != ConnectionState.Open)
                Connection.Open();
        }

        public DbConnection Connection { get; private set; }

        public virtual void Dispose()
        {
            if (propia)
                Connection.Dispose();
        }
    }

    /// <summary>
    /// Transacción: la recibida, o una nueva que solo esta clase confirma o revierte.
    /// </summary>
    public class TransactionWrapper : ConnectionWrapper
    {
        private readonly Boolean propia;

        public TransactionWrapper(String connectionStringName, DbConnection conexion = null, DbTransaction transaccion = null)
            : base(connectionStringName, conexion ?? transaccion?.Connection)
        {
            propia = transaccion == null;
            Transaction = transaccion ?? Connection.BeginTransaction();
        }

        public DbTransaction Transaction { get; private set; }

        /// <summary>
        /// Confirma la transacción solo si la comenzó este objeto.
        /// </summary>
        public void Commit()
        {
            if (propia)
                Transaction.Commit();
        }

        public override void Dispose()
        {
            if (propia)
                Transaction.Dispose();

            base.Dispose();
        }
    }
}
