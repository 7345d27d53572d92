/*
 * Keeps a small key/value table, CachedValues, in a SQLite file named storage.db in the plugin's
 * data storage directory; it holds the last sync time under Consts.LastUpdateKey. InitDb must run
 * first, because it sets the static connection string that GetValueByKey and
 * UpdateCachedValueByKey use. On first run InitDb also creates the file, the table and the seed
 * row. Each read or update opens its own connection and closes it when done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;

namespace Get.Front.Plugin.CoffeeMachine
{
    public static class DbManager
    {
        /// <summary>
        /// Null until InitDb runs; every other method depends on it.
        /// </summary>
        private static string connectionString;

        public static void InitDb()
        {
            // Any failure is logged and swallowed, so the plugin keeps starting even without a
            // usable store.
            try
            {
                var storagePath = PluginContext.Integration.GetDataStorageDirectoryPath();
                storagePath = Path.Combine(storagePath, "storage.db");

                connectionString = $"Data Source={storagePath}";
                PluginContext.Log.Info("connectionString: " + connectionString);

                // An existing file is used as it is, so the seed row is inserted only when the
                // file is created.
                if (!File.Exists(storagePath))
                {
                    SQLiteConnection.CreateFile(storagePath);

                    var conn = new SQLiteConnection(connectionString);
                    conn.ConnectionString = connectionString;
                    conn.Open();

                    // The key and seed value are formatted straight into the SQL text, and the one
                    // command both creates the table and inserts the row.
                    var prepQuery = string.Format(INIT_CACHE, Consts.LastUpdateKey, "2024-03-13T20:08:48");

                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = prepQuery;
                        command.CommandType = CommandType.Text;

                        command.ExecuteNonQuery();
                    }

                    conn.Close();
                    PluginContext.Log.Info("Database constructed");
                }
            }
            catch (Exception err)
            {
                PluginContext.Log.Error($"{err}");
            }
        }

        public static string GetValueByKey(string key)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.ConnectionString = connectionString;
                conn.Open();

                var value = "";

                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = GET_CACHED_VALUES;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@key", key);

                    var rows = new List<string[]>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new string[reader.FieldCount];
                            // Every column becomes a string, and a database NULL becomes an empty
                            // string.
                            for (var i = 0; i < reader.FieldCount; i++) row[i] = reader.GetValue(i).ToString();
                            rows.Add(row);
                        }
                    }

                    // Index 2 is the value column, since SELECT * returns id, key and value in
                    // table order. No matching row gives null, and with duplicate keys the first
                    // row read wins.
                    value = rows.FirstOrDefault()?[2];
                }

                conn.Close();

                return value;
            }
        }

        /// <summary>
        /// Changes every row with the given key; if no row has that key, nothing is written and no
        /// row is added.
        /// </summary>
        public static void UpdateCachedValueByKey(string newValue, string key)
        {
            var conn = new SQLiteConnection(connectionString);
            conn.ConnectionString = connectionString;
            conn.Open();

            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = UPDATE_CACHED_VALUE;
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@value", newValue);
                cmd.Parameters.AddWithValue("@key", key);

                cmd.ExecuteNonQuery();
            }

            conn.Close();
        }

        private static string INIT_CACHE = @"CREATE TABLE IF NOT EXISTS [CachedValues](
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        key TEXT NULL,
                        value TEXT NULL
                    );
            INSERT INTO [CachedValues] (key, value)
            VALUES ('{0}', '{1}');";

        private static string GET_CACHED_VALUES = @"SELECT * FROM [CachedValues]
                WHERE key = @key;";

        private static string UPDATE_CACHED_VALUE = @"UPDATE [CachedValues] 
                SET value = @value
                WHERE key = @key;";
    }
}
