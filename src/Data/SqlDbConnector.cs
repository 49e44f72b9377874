/*
 * Keeps an outbox table of messages in SQL Server, and the constructor starts an embedded install
 * script that every query awaits before touching the database. The script's placeholders are
 * filled from settings, split into batches and run in one transaction, unless an earlier connector
 * in the process already ran it. Callers then fetch unsent, unskipped rows in sequence order, read
 * a message's details through a stored procedure, and either mark it sent or raise its try count.
 * Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WhatsAppClientApp.Classes.Core;
using WhatsAppClientApp.Classes.Helpers;
using WhatsAppClientApp.Classes.Models;

namespace WhatsAppClientApp.Classes.Data
{
    public class SqlDbConnector
    {
        private readonly string _connectionString;
        /// <summary>
        /// Shared by every connector in the process, so once any instance has run the script, later
        /// ones skip it. It is set after the run whether the transaction committed or rolled back,
        /// and it stays false when the script text is empty or an error reaches the outer catch, so
        /// a later connector tries again.
        /// </summary>
        private static bool _isDatabaseInitialized = false;
        /// <summary>
        /// This connector's run of the install script; every query awaits it first.
        /// </summary>
        private readonly Task _initialization;

        public SqlDbConnector(string connectionString)
        {
            _connectionString = connectionString;
            // The constructor returns before the script finishes; the queries await it, so none
            // runs before the tables and the procedure exist.
            _initialization = InitializeDatabase();
        }

        /// <summary>
        /// True only for a non-empty string of digits, commas and whitespace, such as "1, 2,3".
        /// Null, "" or "1;2" gives false, and the caller then uses "0".
        /// </summary>
        private static bool IsSafeCodeList(string codes)
        {
            return !string.IsNullOrEmpty(codes) && Regex.IsMatch(codes, @"^[0-9,\s]+$");
        }

        private async Task InitializeDatabase()
        {
            if (_isDatabaseInitialized) return;
            try
            {
                // Up to the first await this runs synchronously inside the constructor, and any
                // exception here, such as a missing resource, is caught below.
                var dbScript = ResourceHelper.ReadEmbeddedResource("Install.sql");

                // Read configurations, defaulting to "0" if null, empty or not a plain list of numeric codes
                var billTypeCodes = IsSafeCodeList(SettingsManager.BillTypeCodes) ? SettingsManager.BillTypeCodes : "0";
                var posTypeCodes = IsSafeCodeList(SettingsManager.PosTypeCodes) ? SettingsManager.PosTypeCodes : "0";
                var entryTypeCodes = IsSafeCodeList(SettingsManager.EntryTypeCodes) ? SettingsManager.EntryTypeCodes : "0";

                // Replace placeholders
                dbScript = dbScript.Replace("Cond1", billTypeCodes);
                dbScript = dbScript.Replace("Cond2", posTypeCodes);
                dbScript = dbScript.Replace("Cond3", entryTypeCodes);

                if (!string.IsNullOrEmpty(dbScript))
                {
                    using (SqlConnection connection = new SqlConnection(_connectionString))
                    {
                        await connection.OpenAsync();
                        // Each piece between GO lines is sent as its own command, because GO is
                        // not accepted by the server itself. GO must be uppercase and alone on its
                        // line, with the same line ending on both sides, and empty pieces are
                        // dropped.
                        string[] commands = dbScript.Split(new[] { "\r\nGO\r\n", "\nGO\n", "\rGO\r" }, StringSplitOptions.RemoveEmptyEntries);
                        
                        // A failure in any batch rolls back the batches already run, and it is
                        // logged rather than rethrown.
                        using (var transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                foreach (var commandText in commands)
                                {
                                    using (var command = new SqlCommand(commandText, connection, transaction))
                                    {
                                        command.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                                AppLogger.Info("Database initialization script executed successfully.");
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                AppLogger.Warn("Database initialization failed. Transaction rolled back.");
                                AppLogger.LogException(ex, "Error while executing database initialization script.");
                            }
                        }
                    }
                    _isDatabaseInitialized = true;
                }
            }
            catch (Exception ex)
            {
                // Both catches swallow errors, so the awaited _initialization task completes
                // normally even after a failure, and queries then run against whatever schema
                // exists.
                AppLogger.LogException(ex, "Unexpected error initializing database.");
                System.Windows.Forms.MessageBox.Show($"Error initializing database: {ex.Message}", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public async Task<List<MAPostOutBox>> GetPendingMessages(int batchSize = 30)
        {
            await _initialization;
            var messages = new List<MAPostOutBox>();
            // At most batchSize rows that are neither sent nor skipped, lowest Seq first. A
            // batchSize of 0 gives an empty list.
            string query = "SELECT TOP (@BatchSize) ID, Object_ID, ObjectType, IsSent, Skipped, TryNo, Remarks, Seq FROM MAPostOutBox WHERE IsSent = 0 AND Skipped = 0 ORDER BY Seq";

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@BatchSize", batchSize);
                await connection.OpenAsync();
                using (SqlDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // The direct casts throw if a column is NULL. Remarks alone maps NULL to
                        // null through as.
                        messages.Add(new MAPostOutBox()
                        {
                            ID = (Guid)reader["ID"],
                            Object_ID = (Guid)reader["Object_ID"],
                            ObjectType = (int)reader["ObjectType"],
                            IsSent = (bool)reader["IsSent"],
                            Skipped = (bool)reader["Skipped"],
                            TryNo = (int)reader["TryNo"],
                            Remarks = reader["Remarks"] as string,
                            Seq = (int)reader["Seq"]
                        });
                    }
                }
            }
            return messages;
        }

        public async Task<DataRow> GetMessageInfoById(string messageId)
        {
            await _initialization;
            string query = "EXEC spMAPostGetByID @pID";

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@pID", messageId);

                await connection.OpenAsync();
                // The connection is already open, so Fill leaves it open and the using block
                // closes it.
                SqlDataAdapter dataAdapter = new SqlDataAdapter(command);

                DataTable dataTable = new DataTable();
                dataAdapter.Fill(dataTable);

                // null when the procedure returns no rows, as when the document is gone.
                return dataTable.Rows.Count > 0 ? dataTable.Rows[0] : null;
            }
        }

        public async Task<bool> SetMessageAsSent(string messageId)
        {
            // Returns false when no row matches. The ID column holds GUIDs, so the server converts
            // the text, and text that is not a GUID raises an error.
            string query = "UPDATE MAPostOutBox SET IsSent = 1 WHERE ID = @ID";
            return await ExecuteNonQueryAsync(query, new SqlParameter("@ID", messageId));
        }

        public async Task<bool> IncrementMessageTryCount(string messageId)
        {
            // Right-hand column references in an UPDATE read the old row, so the CASE sees the new
            // count. At TryNo 2999 the row becomes 3000 with Skipped 1, which drops it from
            // GetPendingMessages. At TryNo 5 it becomes 6, and Skipped is set back to 0.
            string query = "UPDATE MAPostOutBox SET TryNo = TryNo + 1, Skipped = CASE WHEN (TryNo + 1) >= 3000 THEN 1 ELSE 0 END WHERE ID = @ID";
            return await ExecuteNonQueryAsync(query, new SqlParameter("@ID", messageId));
        }

        private async Task<bool> ExecuteNonQueryAsync(string query, params SqlParameter[] parameters)
        {
            // This await covers both update methods. Unlike the install step, errors from opening
            // or executing reach the caller.
            await _initialization;
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }
                await connection.OpenAsync();
                int rowsAffected = await command.ExecuteNonQueryAsync();
                return rowsAffected >= 1;
            }
        }
    }
}
