/*
 * Provides MySQL access for the application: InitializeConnectionString builds two connection
 * strings for one server (with and without a default database) and selects one. CanConnect and
 * every Execute method open their own short-lived connection, so no connection is held between
 * calls. Parameter dictionaries are bound through ComposeCommand. Failures are logged rather than
 * thrown, and callers see only a false return. InitializeConnectionString must run before any
 * other public call, because until then the connection strings are null.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using NLog;

namespace Telranor.Forms
{
    internal class MySqlAdapter
    {
        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The string every query method connects with. It always refers to one of the two fields
        /// below, as chosen by SetDatabaseInConnectionString.
        /// </summary>
        private string _connectionString;
        private string _connectionStringWithDatabase;
        /// <summary>
        /// Same server and credentials with no Database key, so a connection can open without
        /// selecting a schema.
        /// </summary>
        private string _connectionStringWithoutDatabase;

        private const string ROOT_USERNAME = "root";
        private const string ROOT_PASSWORD = "<ROOT_PASSWORD>";
        /// <summary>
        /// Credentials written into every connection string that CreateConnectionString builds.
        /// </summary>
        private const string DATABASE_USERNAME = "SYSDBA";
        private const string DATABASE_PASSWORD = "<DATABASE_PASSWORD>";

        #endregion

        #region Public methods
        /// <summary>
        /// Initializes MySql connection string
        /// </summary>

        public void InitializeConnectionString(string databaseServerIp, string databaseName = "carepoint")
        {
            // Both variants are built up front, so switching later needs no server address.
            _connectionStringWithDatabase = CreateConnectionString(databaseServerIp, databaseName);
            _connectionStringWithoutDatabase = CreateConnectionString(databaseServerIp, "");
            // Defaults to the variant that names the database.
            SetDatabaseInConnectionString(true);
            _logger.Log(LogLevel.Info, "Connection string: " + HideConnectionPasswordForLogging(_connectionString));
        }

        private string HideConnectionPasswordForLogging(string connectionString)
        {
            // Masks by plain substring replacement of both known passwords. For example,
            // "Password=X" with X equal to DATABASE_PASSWORD becomes "Password=********".
            connectionString = connectionString.Replace(ROOT_PASSWORD, "********");
            return connectionString.Replace(DATABASE_PASSWORD, "********");
        }

        private string CreateConnectionString(string databaseServerIp, string databaseName = "carepoint")
        {
            // AllowUserVariables lets SQL text use @user variables without MySql.Data treating
            // them as unbound parameters.
            MySqlConnectionStringBuilder connectionStringBuilder = new MySqlConnectionStringBuilder
            {
                Server = databaseServerIp,
                UserID = DATABASE_USERNAME,
                Password = DATABASE_PASSWORD,
                AllowUserVariables = true
            };
            // An empty name, as passed for the no-database variant, leaves Database unset instead
            // of setting it to an empty value.
            if (!string.IsNullOrEmpty(databaseName))
            {
                connectionStringBuilder.Database = databaseName;
            }
            return connectionStringBuilder.ToString();
        }

        public void SetDatabaseInConnectionString(bool set)
        {
            // Only swaps the reference. Connections that are already open keep the string they
            // were created with.
            _connectionString = set ? _connectionStringWithDatabase : _connectionStringWithoutDatabase;
        }

        /// <summary>
        /// Creates an SQL connection and tests the connection
        /// </summary>
        /// <returns>true if the connection is successful</returns>
        public bool CanConnect()
        {
            // Uses the no-database string, so this returns true whenever the server accepts the
            // login, even if the named database is absent.
            using (MySqlConnection connection = new MySqlConnection(_connectionStringWithoutDatabase))
            {
                return OpenConnection(connection);
            }
        }

        /// <summary>
        /// Executes query that expects rows and returns them as a list of dictionary rows (key-value pairs)
        /// </summary>
        public bool ExecuteReader(string sqlText, Dictionary<string, object> parameters, out List<Dictionary<string, object>> rows)
        {
            // rows stays null on every false return. An empty list means the query succeeded with
            // no rows.
            rows = null;
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (MySqlCommand command = new MySqlCommand(sqlText, connection))
                {
                    try
                    {
                        ComposeCommand(command, parameters);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            rows = new List<Dictionary<string, object>>();
                            while (reader.Read())
                            {
                                rows.Add(ReaderToDictionary(reader));
                            }
                            // Returning inside the using blocks disposes the reader, command and
                            // connection.
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged, not rethrown. Execution falls through to Close and the false
                        // return.
                        _logger.ErrorException("Error executing reader! SQL text: " + sqlText, ex);
                    }
                }
                connection.Close();
            }
            return false;
        }
        private void ComposeCommand(MySqlCommand command, Dictionary<string, object> parameters)
        {
            // Clearing matters when a command is reused, as in ExecuteTransaction, so one
            // statement's parameters do not carry into the next.
            command.Parameters.Clear();
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> kvPair in parameters)
                {
                    // Keys are used as parameter names exactly as given, so a key such as "@id"
                    // must match the placeholder in the SQL text.
                    command.Parameters.AddWithValue(kvPair.Key, kvPair.Value);
                }
            }
        }

        private Dictionary<string, object> ReaderToDictionary(MySqlDataReader reader)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Dictionary.Add throws on a repeated column name, for example two joined columns
                // both called id. ExecuteReader catches this and reports false. SQL NULL arrives
                // as DBNull.Value, not null.
                row.Add(reader.GetName(i), reader[i]);
            }
            return row;
        }

        /// <summary>
        /// Executes a query that does not return rows
        /// </summary>
        public bool ExecuteNonQuery(string sqlText, Dictionary<string, object> parameters = null)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (MySqlCommand command = new MySqlCommand(sqlText, connection))
                {
                    try
                    {
                        ComposeCommand(command, parameters);

                        // The affected-row count is discarded. Success only means no exception was
                        // raised.
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException("Error executing non query! SQL text: " + sqlText, e);
                        return false;
                    }
                }
                connection.Close();
            }
            return true;
        }

        public bool ExecuteScalar(string sqlText, Dictionary<string, object> parameters, out object result)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                // Set before opening so the out parameter is assigned on every path. After success
                // it holds whatever ExecuteScalar returned: the first column of the first row, or
                // null when there are no rows.
                result = -1;
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (MySqlCommand command = new MySqlCommand(sqlText, connection))
                {
                    try
                    {
                        ComposeCommand(command, parameters);

                        result = command.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException("Error executing scalar! SQL text: " + sqlText, e);
                        return false;
                    }
                }
                connection.Close();
            }
            return true;
        }

        /// <summary>
        /// Runs every statement on one connection inside one transaction and commits only after all
        /// of them succeed. An empty list commits nothing and returns true.
        /// </summary>
        public bool ExecuteTransaction(List<SqlCommandInfo> sqlCommandInfos)
        {
            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                // A single command object is reused for each statement, so ComposeCommand's Clear
                // is what keeps parameters from leaking between statements.
                MySqlCommand command = connection.CreateCommand();
                MySqlTransaction transaction = connection.BeginTransaction();
                command.Connection = connection;
                command.Transaction = transaction;

                try
                {
                    foreach (SqlCommandInfo sqlCommandInfo in sqlCommandInfos)
                    {
                        command.CommandText = sqlCommandInfo.SqlText;
                        ComposeCommand(command, sqlCommandInfo.Parameters);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // CommandText here is the statement that failed, or the last statement if
                    // Commit itself threw.
                    _logger.ErrorException("Error executing transaction query! SQL text: " + command.CommandText, ex);
                    try
                    {
                        // Undoes the statements already run. A failed rollback is only logged, and
                        // the method still returns false.
                        transaction.Rollback();
                    }
                    catch (MySqlException msex)
                    {
                        _logger.ErrorException("Error rolling back transaction!", msex);
                    }
                    return false;
                }
            }
            return true;
        }


        #endregion

        #region Private methods

        /// <summary>
        /// Returns false instead of throwing, so each caller can bail out with a single check.
        /// </summary>
        private bool OpenConnection(MySqlConnection connection)
        {
            try
            {
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                // The connection string is masked before logging because it contains the password.
                _logger.ErrorException("Error opening database connection.\r\nConnection string: " + HideConnectionPasswordForLogging(connection.ConnectionString), ex);
                return false;
            }
        }

        #endregion
    }
}
