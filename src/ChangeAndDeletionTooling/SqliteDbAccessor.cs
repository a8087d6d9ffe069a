using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// This class accesses sqlite databases and executes operations we've identified that can help with the integrity of the database
    /// </summary>
    public class SqliteDbAccessor
    {
        private readonly SqliteDatabaseOptions _options;

        public SqliteDbAccessor(SqliteDatabaseOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// According to https://www.sqlite.org/pragma.html#pragma_integrity_check
        /// We can attempt to fix issues by "reorganizing the database using VACUUM and reindexing using REINDEX"
        /// This says it will "recover from index damage caused by efforts to repair the database using the -repair command-line"
        /// Not sure what the -repair command-line is though and their copy paste attempt didn't work
        /// 
        /// Also still unsure why REINDEX will fix a corrupted state
        /// </summary>
        public void AttemptCorruptionFix()
        {
            using (var conn = GetOpenConnection())
            {
                // VACUUM rebuilds the file and REINDEX rebuilds every index. VACUUM cannot run
                // inside a transaction, so this uses a fresh connection with none open.
                conn.Execute("VACUUM;");
                conn.Execute("REINDEX;");
            }
        }

        /// <summary>
        /// Runs the pragma integrity check against the database
        /// </summary>
        /// <returns>Returns the output of the check.
        /// If this returns back strings that are anything other than "ok"
        /// then the database is not in a healthy state</returns>
        public IEnumerable<string> GetIntegrityCheckResults()
        {
            using (var conn = GetOpenConnection())
            {
                // Dapper buffers by default, so the rows are read into a list before the
                // connection is disposed.
                return conn.Query<string>("SELECT * FROM pragma_integrity_check();");
            }
        }

        /// <summary>
        /// Runs pragma integrity check against the database
        /// </summary>
        /// <returns>Helper method to return if the database is in a healthy state</returns>
        public bool DoesIntegrityCheckPass()
        {
            using (var conn = GetOpenConnection())
            {
                var results = conn.Query<string>("SELECT * FROM pragma_integrity_check();");
                /* NOTE: https://www.sqlite.org/pragma.html#pragma_integrity_check

                "If the check passes the PRAGMA integrity_check command returns a single row containing the text 'ok'"
                */
                return !results.Any() || results.All(x => x.Equals("ok", StringComparison.OrdinalIgnoreCase));
            }
        }

        private SQLiteConnection GetOpenConnection()
        {
            var connectionString = $"Data Source={_options.DatabaseFilePath};Version=3;";
            // If DIFFYCACHE_JOURNALMODE is set, for example to WAL, "journal mode=WAL;" is
            // appended. This applies only to connections opened by this class.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE")))
            {
                connectionString += $"journal mode={Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE")};";
            }

            var conn = new SQLiteConnection(connectionString, _options.DatabaseFilePath.StartsWith(@"\\"));
            conn.Open();
            return conn;
        }
    }
}
