/*
 * Provides Firebird access for the application in the same shape as MySqlAdapter: one connection
 * string to a database file, and CanConnect plus Execute methods that each open their own
 * short-lived connection. Failures are logged rather than thrown, and callers see only a false
 * return. InitializeConnectionString must run before any other public call.
 */
using System;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using NLog;

namespace Telranor.Forms
{
    internal class FirebirdAdapter
    {
        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by InitializeConnectionString; every method that opens a connection builds a
        /// new FbConnection from this string.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Credentials written into the connection string.
        /// </summary>
        private const string DATABASE_USERNAME = "SYSDBA";
        private const string DATABASE_PASSWORD = "<DATABASE_PASSWORD>";

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes the Firebird connection string. The path is a database file on the local
        /// server, or "host:file" / "host/port:file" for another one.
        /// </summary>
        public void InitializeConnectionString(string databasePath)
        {
            // DataSource is fixed to localhost, so only Database changes with the argument.
            FbConnectionStringBuilder connectionStringBuilder = new FbConnectionStringBuilder
            {
                DataSource = "localhost",
                Database = databasePath,
                UserID = DATABASE_USERNAME,
                Password = DATABASE_PASSWORD
            };
            _connectionString = connectionStringBuilder.ToString();
            // The composed string is logged at Info level with the password masked.
            _logger.Log(LogLevel.Info, "Connection string: " + HideConnectionPasswordForLogging(_connectionString));
        }

        private string HideConnectionPasswordForLogging(string connectionString)
        {
            // Masking is a plain text replacement: each place where the password constant appears
            // word for word is swapped for asterisks, and the rest of the string is logged
            // unchanged.
            return connectionString.Replace(DATABASE_PASSWORD, "********");
        }

        /// <summary>
        /// Creates a connection to the database file and tests it
        /// </summary>
        /// <returns>true if the connection is successful</returns>
        public bool CanConnect()
        {
            // The using disposes the connection whether Open succeeded or not, so a true result
            // leaves no connection open.
            using (FbConnection connection = new FbConnection(_connectionString))
            {
                return OpenConnection(connection);
            }
        }

        /// <summary>
        /// Executes query that expects rows and returns them as a list of dictionary rows (key-value pairs)
        /// </summary>
        public bool ExecuteReader(string sqlText, Dictionary<string, object> parameters, out List<Dictionary<string, object>> rows)
        {
            // If the connection cannot open, or the command fails before reading starts, rows
            // stays null. If reading fails partway, rows can hold the rows read so far even though
            // false is returned.
            rows = null;
            using (FbConnection connection = new FbConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (FbCommand command = new FbCommand(sqlText, connection))
                {
                    try
                    {
                        ComposeCommand(command, parameters);

                        // Returning from inside the nested usings disposes the reader, the command
                        // and the connection. The Close call below runs only on the path where the
                        // catch logged an error.
                        using (FbDataReader reader = command.ExecuteReader())
                        {
                            rows = new List<Dictionary<string, object>>();
                            while (reader.Read())
                            {
                                // Each row is a new dictionary keyed by column name. SQL NULL
                                // values arrive as DBNull.Value, not as null.
                                rows.Add(ReaderToDictionary(reader));
                            }
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException("Error executing reader! SQL text: " + sqlText, ex);
                    }
                }
                connection.Close();
            }
            return false;
        }

        private void ComposeCommand(FbCommand command, Dictionary<string, object> parameters)
        {
            // Clearing first lets ExecuteTransaction reuse one command for statements with
            // different parameter sets. A null dictionary leaves the command with no parameters.
            command.Parameters.Clear();
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> kvPair in parameters)
                {
                    // Keys are passed exactly as given, so they must match the parameter names
                    // used in the SQL text.
                    command.Parameters.AddWithValue(kvPair.Key, kvPair.Value);
                }
            }
        }

        private Dictionary<string, object> ReaderToDictionary(FbDataReader reader)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            // Two result columns with the same name make Add throw; ExecuteReader catches this and
            // returns false.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                row.Add(reader.GetName(i), reader[i]);
            }
            return row;
        }

        /// <summary>
        /// Executes a query that does not return rows
        /// </summary>
        public bool ExecuteNonQuery(string sqlText, Dictionary<string, object> parameters = null)
        {
            using (FbConnection connection = new FbConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (FbCommand command = new FbCommand(sqlText, connection))
                {
                    try
                    {
                        ComposeCommand(command, parameters);
                        // The affected-row count is discarded, so true means only that the
                        // statement ran without throwing.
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
            using (FbConnection connection = new FbConnection(_connectionString))
            {
                // result starts as -1, so every false return leaves -1 in it. On true it holds
                // what ExecuteScalar returned, which is null when the query yields no row.
                result = -1;
                if (!OpenConnection(connection))
                {
                    return false;
                }
                using (FbCommand command = new FbCommand(sqlText, connection))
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
        /// of them succeed.
        /// </summary>
        public bool ExecuteTransaction(List<SqlCommandInfo> sqlCommandInfos)
        {
            using (FbConnection connection = new FbConnection(_connectionString))
            {
                if (!OpenConnection(connection))
                {
                    return false;
                }
                // One transaction and one reused command serve every statement, so all statements
                // run on the same connection and are committed together or not at all.
                FbTransaction transaction = connection.BeginTransaction();
                FbCommand command = connection.CreateCommand();
                command.Transaction = transaction;

                try
                {
                    // An empty list commits an empty transaction and returns true.
                    foreach (SqlCommandInfo sqlCommandInfo in sqlCommandInfos)
                    {
                        command.CommandText = sqlCommandInfo.SqlText;
                        ComposeCommand(command, sqlCommandInfo.Parameters);
                        // The first statement that throws ends the loop, and the statements after
                        // it never run.
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // CommandText still holds the failing statement here, because it is set just
                    // before that statement's parameters are added and it is executed.
                    _logger.ErrorException("Error executing transaction query! SQL text: " + command.CommandText, ex);
                    try
                    {
                        // An FbException from Rollback is logged and the method still returns
                        // false. Any other exception type from Rollback is not caught here.
                        transaction.Rollback();
                    }
                    catch (FbException fbex)
                    {
                        _logger.ErrorException("Error rolling back transaction!", fbex);
                    }
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Every public method calls this before running SQL. The full exception and the masked
        /// connection string go to the log, and the caller sees only false.
        /// </summary>
        private bool OpenConnection(FbConnection connection)
        {
            try
            {
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error opening database connection.\r\nConnection string: " + HideConnectionPasswordForLogging(connection.ConnectionString), ex);
                return false;
            }
        }

        #endregion
    }
}
