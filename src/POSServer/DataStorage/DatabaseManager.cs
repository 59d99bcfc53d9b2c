/*
 * Wraps one SQLite connection that the constructor opens and every query method shares until
 * Dispose closes it. ExecuteNonQuery runs a statement and can wrap it in a transaction that it
 * begins and commits itself. ExecuteQueryReader returns each row as a dictionary from column name
 * to value. GetRequestsByCondition and GetTransactionsByCondition add a caller-supplied WHERE
 * condition to a SELECT on the Responses or Batch table and map each row to a TerminalResponse or
 * TerminalTransaction. In all three readers, a row that throws while it is being read is logged at
 * Fatal level and dropped, so a bad row shortens the list instead of failing the whole call.
 */
using System.Data.SQLite;
using Microsoft.AspNetCore.Http;
using System.Data;
using System;
using System.Collections.Generic;
using CommonClasses.Devices.POSTerminal.Statuses;
using Serilog;
using CommonClasses;
using CommonClasses.Helpers;

namespace POSServer.DataStorage
{
    internal class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Opened once in the constructor and reused by every command until Dispose closes it.
        /// </summary>
        private readonly SQLiteConnection connection;

        public DatabaseManager(string connectionString)
        {
            connection = new SQLiteConnection(connectionString);
            // The connection opens here, so a bad connection string throws from the constructor
            // rather than from the first query.
            connection.Open();
        }

        /// <summary>
        /// Выполняет запрос к БД
        /// </summary>
        /// <param name="query"></param>
        public void ExecuteNonQuery(string query, bool startTransaction = false)
        {
            using (var command = new SQLiteCommand(query, connection))
            {
                // The transaction covers only this one command: it begins just before execution
                // and is committed right after, so with startTransaction the whole statement text
                // is applied as one unit.
                if (startTransaction) command.Transaction = connection.BeginTransaction(); // Включение транзакции

                // If the statement throws, the exception leaves the method and the Commit below is
                // not reached.
                command.ExecuteNonQuery();

                if (startTransaction) command.Transaction.Commit();  // Сохраним транзакцию
            }
        }

        /// <summary>
        /// Выполняет запрос на выборку к БД
        /// </summary>
        /// <param name="query"></param>
        public List<Dictionary<string, object>> ExecuteQueryReader(string query)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            using (var command = new SQLiteCommand(query, connection))
            using (SQLiteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var pairs = new Dictionary<string, object>();
                    try
                    {
                        // GetValue returns DBNull.Value for an SQL NULL, so callers must compare
                        // values against DBNull rather than null.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // When two columns share a name, as when a join selects a.Id and b.Id,
                            // only the first column's value is kept under "Id" and the later one
                            // is ignored.
                            if (!pairs.ContainsKey(reader.GetName(i)))
                                pairs.Add(reader.GetName(i), reader.GetValue(i));
                        }
                        result.Add(pairs);
                    }
                    catch (Exception ex)
                    {
                        // The failing row is logged and skipped, and reading continues with the
                        // next row.
                        Log.Fatal(ex.Message ?? "");
                    }
                }

            return result;
        }

        /// <summary>
        /// Извлекает данные из таблицы Responses по заданному условию.
        /// </summary>
        /// <param name="condition">Условие выборки данных из таблицы.</param>
        /// <returns>Список объектов TerminalResponse, представляющих полученные данные.</returns>
        public List<TerminalResponse> GetRequestsByCondition(string condition)
        {
            // condition is inserted verbatim after WHERE, so it must be complete SQL, for example
            // Id_Terminal = '7' AND Response IS NULL. An empty string leaves nothing after WHERE,
            // so the query throws.
            List<TerminalResponse> response = new List<TerminalResponse>();

            // Создание команды для выполнения SQL запроса
            using (var command = new SQLiteCommand($"SELECT * FROM Responses WHERE {condition};", connection))
            {
                // Выполнение команды и получение данных
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Id_Request, Id_Terminal and Request are required here: a NULL Request
                        // cannot be cast to byte[], so that row throws and is skipped.
                        try
                        {
                            // Создание объекта TerminalResponse и заполнение его данными
                            TerminalResponse info = new TerminalResponse
                            {
                                Id_Request = reader["Id_Request"].ToString(),
                                Id_Terminal = reader["Id_Terminal"].ToString(),
                                Request = (byte[])reader["Request"],
                            };
                            // Response and both dates are optional, and when their column is NULL
                            // they are left unset.
                            if (reader["Response"] != DBNull.Value) info.Response = (byte[])reader["Response"];
                            if (reader["DateCreate"] != DBNull.Value) info.DateCreate = Convert.ToDateTime(reader["DateCreate"]);
                            if (reader["DateUpdate"] != DBNull.Value) info.DateUpdate = Convert.ToDateTime(reader["DateUpdate"]);

                            response.Add(info);
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal(ex.Message ?? "");
                        }
                    }
                }
            }

            return response;
        }

        public List<TerminalTransaction> GetTransactionsByCondition(string condition)
        {
            List<TerminalTransaction> response = new List<TerminalTransaction>();

            // Создание команды для выполнения SQL запроса
            using (var command = new SQLiteCommand($"SELECT * FROM Batch WHERE {condition};", connection))
            {
                // Выполнение команды и получение данных
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        try
                        {
                            // Создание объекта TerminalTransaction и заполнение его данными
                            TerminalTransaction info = new TerminalTransaction
                            {
                                Id_Request = reader["Id_Request"].ToString(),
                                Id_Terminal = reader["Id_Terminal"].ToString(),
                                TransactionData = (byte[])reader["TransactionData"]
                            };
                            // TxnType is converted to a byte before the lookup, so a stored value
                            // outside 0–255 makes Convert.ToByte throw and the whole row is
                            // dropped.
                            if (reader["TxnType"] != DBNull.Value) info.TxnType = TransactionTypeHelper.GetTransactionType(Convert.ToByte(reader["TxnType"]));
                            if (reader["TransactionDate"] != DBNull.Value) info.TransactionDate = Convert.ToDateTime(reader["TransactionDate"]);

                            response.Add(info);
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal(ex.Message ?? "");
                        }
                    }
                }
            }

            return response;
        }

        public void Dispose()
        {
            // Closes and then disposes the shared connection, after which this manager can no
            // longer run queries.
            connection.Close();
            connection.Dispose();
        }
    }
}
