// Stands in for the web-map host framework: its data access base, doing the ADO.NET work through
// DbProviderFactories.
using System;
using System.Data;
using System.Data.Common;

namespace Talbenor.DataAccess
{
    public class DbDatabase
    {
        /// <summary>
        /// An unopened connection of the provider.
        /// </summary>
        public DbConnection GetDbConnection(string connectionString, string provider)
        {
            DbConnection connection = DbProviderFactories.GetFactory(provider).CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        /// <summary>
        /// Runs the query on a connection of its own and returns its rows as the table tableName.
        /// </summary>
        public DataSet RunQuery(string connectionString, string sql, DbParameter[] parameters, string tableName, string provider)
        {
            var dataSet = new DataSet();
            using (DbConnection connection = GetDbConnection(connectionString, provider))
            {
                connection.Open();
                using (DbCommand command = CreateCommand(connection, sql, parameters))
                using (DbDataReader reader = command.ExecuteReader())
                {
                    var table = new DataTable(tableName);
                    table.Load(reader);
                    dataSet.Tables.Add(table);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// Runs the query on a connection of its own, which the result set closes.
        /// </summary>
        public DbResultSet RunQuery(string connectionString, string sql, DbParameter[] parameters, string provider)
        {
            DbConnection connection = GetDbConnection(connectionString, provider);
            connection.Open();
            return new DbResultSet(CreateCommand(connection, sql, parameters).ExecuteReader(), connection);
        }

        /// <summary>
        /// Runs the query on the open connection, which stays open.
        /// </summary>
        public DbResultSet RunQuery(DbConnection connection, string connectionString, string sql, DbParameter[] parameters, string provider)
        {
            return new DbResultSet(CreateCommand(connection, sql, parameters).ExecuteReader(), null);
        }

        /// <summary>
        /// Runs a statement on the open connection; result is the number of rows it affected.
        /// </summary>
        public void RunQuery(DbConnection connection, string sql, DbParameter[] parameters, ref int result, string provider)
        {
            using (DbCommand command = CreateCommand(connection, sql, parameters))
            {
                result = command.ExecuteNonQuery();
            }
        }

        public long RunScalarQuery(DbConnection connection, string sql, DbParameter[] parameters)
        {
            using (DbCommand command = CreateCommand(connection, sql, parameters))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// The marker of a named parameter in the SQL text.
        /// </summary>
        public string GetDBParameterString(string name, string provider)
        {
            return "@" + name;
        }

        public DbParameter GetParameter(string name, object value, string provider)
        {
            DbParameter parameter = DbProviderFactories.GetFactory(provider).CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            return parameter;
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, DbParameter[] parameters)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddRange(parameters);
            return command;
        }
    }

    /// <summary>
    /// Reads a query's rows by column name; closes the connection it owns when disposed.
    /// </summary>
    public class DbResultSet : IDisposable
    {
        private readonly DbDataReader m_reader;
        private readonly DbConnection m_ownedConnection;

        public DbResultSet(DbDataReader reader, DbConnection ownedConnection)
        {
            m_reader = reader;
            m_ownedConnection = ownedConnection;
        }

        public bool HasRows { get { return m_reader.HasRows; } }

        public bool Next()
        {
            return m_reader.Read();
        }

        public object Get(string name)
        {
            return m_reader.GetValue(Ordinal(name));
        }

        /// <summary>
        /// False for a database null.
        /// </summary>
        public bool HasValue(string name)
        {
            return !m_reader.IsDBNull(Ordinal(name));
        }

        public string GetString(string name)
        {
            return HasValue(name) ? Convert.ToString(Get(name)) : null;
        }

        public bool GetBool(string name)
        {
            return Convert.ToBoolean(Get(name));
        }

        public long GetLong(string name)
        {
            return Convert.ToInt64(Get(name));
        }

        /// <summary>
        /// Finds the column whatever its case, as PostgreSQL folds unquoted aliases to lower case.
        /// </summary>
        private int Ordinal(string name)
        {
            for (int i = 0; i < m_reader.FieldCount; i++)
            {
                if (string.Equals(m_reader.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            throw new IndexOutOfRangeException(name);
        }

        public void Dispose()
        {
            m_reader.Dispose();
            if (m_ownedConnection != null) m_ownedConnection.Dispose();
        }
    }
}
