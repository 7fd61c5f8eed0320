using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Npgsql;

namespace MinoTia.EIS.DAL
{
    /// <summary>
    /// Reads and writes every DTO by one rule, through the stored functions of db/. The
    /// connection string is the setting EIS_CONNECTION_STRING (an environment variable). Every
    /// database error goes on as SqlException, with the EIS_ERROR_CODE number as State.
    /// </summary>
    public static class EisDAL
    {
        /// <summary>
        /// Fills each table of a new TResult from the function "&lt;DTO&gt;_&lt;TABLE&gt;", called with
        /// the values of the parameter DataSet's PARAMETERS row (none when it has no such table).
        /// </summary>
        public static TResult GetData<TResult, TParam>(TParam parameters)
            where TResult : DataSet, new()
            where TParam : DataSet
        {
            TResult result = new TResult();
            object[] values = new object[0];
            if (parameters.Tables.Contains("PARAMETERS"))
            {
                values = parameters.Tables["PARAMETERS"].Rows[0].ItemArray;
            }

            Execute(delegate (NpgsqlConnection connection, NpgsqlTransaction transaction)
            {
                foreach (DataTable table in result.Tables)
                {
                    string function = result.GetType().Name + "_" + table.TableName;
                    using (NpgsqlCommand command = CreateCommand(connection, transaction, "SELECT * FROM ", function, values))
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        table.Load(reader);
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Writes, in one transaction, every added, modified and deleted row of every table, in
        /// table order, through "&lt;TABLE&gt;_insert", "_update" or "_delete". A deleted row sends
        /// its original values, the others their current ones.
        /// </summary>
        public static void UpdateData<T>(T data) where T : DataSet
        {
            Execute(delegate (NpgsqlConnection connection, NpgsqlTransaction transaction)
            {
                foreach (DataTable table in data.Tables)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        string operation;
                        DataRowVersion version = DataRowVersion.Current;
                        switch (row.RowState)
                        {
                            case DataRowState.Added:
                                operation = "insert";
                                break;
                            case DataRowState.Modified:
                                operation = "update";
                                break;
                            case DataRowState.Deleted:
                                operation = "delete";
                                version = DataRowVersion.Original;
                                break;
                            default:
                                continue;
                        }

                        object[] values = new object[table.Columns.Count];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = row[i, version];
                        }

                        using (NpgsqlCommand command = CreateCommand(connection, transaction, "SELECT ", table.TableName + "_" + operation, values))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
            });
        }

        private static void Execute(Action<NpgsqlConnection, NpgsqlTransaction> work)
        {
            try
            {
                using (NpgsqlConnection connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("EIS_CONNECTION_STRING")))
                {
                    connection.Open();
                    using (NpgsqlTransaction transaction = connection.BeginTransaction())
                    {
                        work(connection, transaction);
                        // Checks deferred to the end of the transaction raise here.
                        transaction.Commit();
                    }
                }
            }
            catch (NpgsqlException ex)
            {
                throw CreateSqlException(ex);
            }
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, NpgsqlTransaction transaction,
                                                   string statement, string function, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand();
            command.Connection = connection;
            command.Transaction = transaction;
            string[] placeholders = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                placeholders[i] = "$" + (i + 1);
                NpgsqlParameter parameter = new NpgsqlParameter();
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            command.CommandText = statement + "\"" + function + "\"(" + String.Join(", ", placeholders) + ")";
            return command;
        }

        /// <summary>
        /// SqlException has no public constructor: it is built through SqlClient's own internal
        /// factory, with one SqlError whose State is the function's EIS_ERROR_CODE number (raised
        /// as SQLSTATE "EI" and three digits) and whose message is the function's message. Any
        /// other database error is EIS_UNEXPECTED_ERROR with its own message.
        /// </summary>
        private static SqlException CreateSqlException(NpgsqlException ex)
        {
            byte state = (byte)EIS_ERROR_CODE.EIS_UNEXPECTED_ERROR;
            string message = ex.Message;
            PostgresException postgresException = ex as PostgresException;
            if (postgresException != null && postgresException.SqlState.StartsWith("EI"))
            {
                state = Byte.Parse(postgresException.SqlState.Substring(2));
                message = postgresException.MessageText;
            }

            BindingFlags internalMember = BindingFlags.NonPublic | BindingFlags.Instance;
            SqlErrorCollection errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            SqlError error = (SqlError)Activator.CreateInstance(typeof(SqlError), internalMember, null,
                new object[] { 0, state, (byte)16, "", message, "", 0, null }, null);
            typeof(SqlErrorCollection).GetMethod("Add", internalMember).Invoke(errors, new object[] { error });
            MethodInfo createException = typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static,
                null, new Type[] { typeof(SqlErrorCollection), typeof(string) }, null);
            return (SqlException)createException.Invoke(null, new object[] { errors, "" });
        }
    }
}
