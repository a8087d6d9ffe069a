/*
 * Keeps a SQLite record, in the ObjectHashesV2 table, of one string hash per pair of type name and
 * object identifier, and uses it to label each input object as created, updated, unchanged or
 * deleted across runs. One instance serves one run in order: fully enumerate DetectChanges, then
 * InferDeletedObjectsFromChangeDetectedObjects, pass the accepted results to
 * MarkChangeDetectedResultAsAcceptedAsync, and finish with CommitAsync. The
 * WasChangeDetectedThisRun flag links these steps: matches and inserts set it, deletion inference
 * selects rows left at 0, and CommitAsync clears it. Setup and all later work share a single
 * connection, and the run's work sits inside one serializable transaction.
 */
using Dapper;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Data.SQLite;
using System.Data;

namespace ChangeAndDeletionTooling
{
    public class SqliteObjectChangeDetectorV2 : IObjectChangeDetector
    {
        /// <summary>
        /// Records whether a stored row existed when the result was produced, and the producing
        /// detector's GetHashCode, so acceptance can pick insert, update or delete and refuse
        /// results from other instances.
        /// </summary>
        private class SqliteChangeDetectionResult : ChangeDetectionResult
        {

            public bool IsTracked { get; }

            public int ChangeDetectorInstanceHash
            {
                get;
            }

            public SqliteChangeDetectionResult(object obj, string uniqueValue, ChangeDetectionResultType type, bool isTracked, int changeDetectorInstanceHash) : base(obj, uniqueValue, type)
            {
                IsTracked = isTracked;
                ChangeDetectorInstanceHash = changeDetectorInstanceHash;
            }
        }

        /// <summary>
        /// Row shape Dapper maps from SELECT * on ObjectHashesV2. Hash is a string matching the
        /// varchar(1000) column and the string HashResolver.
        /// </summary>
        private class UploadHash
        {
            public int Id { get; set; }
            public string TypeName { get; set; }
            public string ObjectIdentifier { get; set; }
            public string Hash { get; set; }
            public bool WasChangeDetectedThisRun { get; set; }
        }

        private bool _disposed = false;

        const string HashTableName = "ObjectHashesV2";

        /// <summary>
        /// Settable because RunSetupScripts assigns it, and the constructor needs it open before
        /// beginning the transaction.
        /// </summary>
        public SQLiteConnection Connection { get; set; }
        public SQLiteTransaction Transaction { get; }
        public SqliteChangeDetectorOptionsV2 Options { get; }


        /// <summary>
        /// RunSetupScripts must run first: it opens and assigns Connection and creates the table,
        /// and only then can the serializable transaction begin on that same connection.
        /// </summary>
        public SqliteObjectChangeDetectorV2(SqliteChangeDetectorOptionsV2 options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            RunSetupScripts();
            Transaction = Connection.BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// Lazy iterator: each lookup and flag update happens only as the caller pulls that
        /// object's result. Rows for objects that are never reached keep flag 0 and later come back
        /// from deletion inference.
        /// </summary>
        public IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects)
        {
            // Every result is stamped with this value so acceptance can verify its origin.
            int hash = GetHashCode();

            var conn = Connection;
            var trans = Transaction;
            string typeName = Options.TypeName;

            foreach (var obj in inputObjects)
            {
                string uniqueValue = Options.UniqueValueResolver(obj);
                string serializedHash = Options.HashResolver(obj);

                var lookupKey = new
                {
                    TypeName = typeName,
                    ObjectIdentifier = uniqueValue
                };

                // The unique index keeps this at zero or one row. Because lookups precede any
                // insert, an identifier repeated within one input gives two Created results.
                UploadHash uploadHash = conn.QuerySingleOrDefault<UploadHash>("SELECT * FROM ObjectHashesV2 WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);

                // not tracked (already), create

                if (uploadHash == null)
                {
                    // IsTracked false leads to an INSERT when accepted.
                    yield return new SqliteChangeDetectionResult(obj, uniqueValue, ChangeDetectionResultType.Created, false, hash);
                }
                else
                {
                    // mark as tracked

                    conn.Execute("UPDATE ObjectHashesV2 SET WasChangeDetectedThisRun = 1 WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);

                    // C# string inequality is an ordinal, case-sensitive comparison; for example,
                    // a stored "a1f" against a current "A1F" gives Updated.
                    if (uploadHash.Hash != serializedHash)
                    {
                        yield return new SqliteChangeDetectionResult(obj, uniqueValue, ChangeDetectionResultType.Updated, true, hash);
                    }
                    else
                    {
                        yield return new SqliteChangeDetectionResult(obj, uniqueValue, ChangeDetectionResultType.Unchanged, true, hash);
                    }
                }
            }

        }

        public Task MarkChangeDetectedResultAsAcceptedAsync(IEnumerable<ChangeDetectionResult> changeDetectionResults)
        {
            // Throws after Dispose, before any SQL runs.
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            var conn = Connection;
            var trans = Transaction;

            foreach (ChangeDetectionResult cdr in changeDetectionResults)
            {
                // Throws for foreign result types and for results whose stamped hash differs from
                // this instance's GetHashCode.
                if (!(cdr is SqliteChangeDetectionResult sqr) || sqr.ChangeDetectorInstanceHash != GetHashCode())
                {
                    throw new InvalidOperationException("The provided change detection result is not tracked by this instance of SqliteObjectChangeDetector.");
                }

                string typeName = Options.TypeName;

                // A tracked result had an existing row: Deleted removes it, and the other types
                // overwrite its hash.
                if (sqr.IsTracked)
                {
                    if (sqr.Type == ChangeDetectionResultType.Deleted)
                    {

                        var lookupKey = new
                        {
                            TypeName = typeName,
                            ObjectIdentifier = sqr.UniqueValue
                        };

                        conn.Execute("DELETE FROM ObjectHashesV2 WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);
                    }
                    else
                    {
                        // The hash is computed again from the object at acceptance time instead of
                        // reusing the DetectChanges value.
                        var lookupKey = new
                        {
                            TypeName = typeName,
                            Hash = Options.HashResolver(cdr.Object),
                            ObjectIdentifier = cdr.UniqueValue
                        };

                        conn.Execute("UPDATE ObjectHashesV2 SET Hash = @Hash WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);
                    }

                }
                else
                {
                    // New rows start with the flag at 1 so deletion inference in the same run
                    // skips them. Inserting an existing key again breaks the unique index and
                    // throws.
                    var insertParam = new
                    {
                        TypeName = typeName,
                        Hash = Options.HashResolver(cdr.Object),
                        ObjectIdentifier = cdr.UniqueValue
                    };

                    conn.Execute("INSERT INTO ObjectHashesV2 (TypeName, ObjectIdentifier, Hash, WasChangeDetectedThisRun) VALUES (@TypeName, @ObjectIdentifier, @Hash, 1)", insertParam, trans);
                }
            }

            // All statements ran synchronously, so an already completed Task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resets the flag for all rows of this type so the next run begins with every row unseen,
        /// then commits the transaction begun in the constructor; this class begins no other.
        /// </summary>
        public async Task CommitAsync()
        {
            await Connection.ExecuteAsync("UPDATE ObjectHashesV2 SET WasChangeDetectedThisRun = 0 WHERE TypeName = @TypeName", new
            {
                TypeName = Options.TypeName
            }, Transaction);
            Transaction.Commit();
        }

        public IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects()
        {
            var hash = GetHashCode();

            var conn = Connection;
            var trans = Transaction;
            string typeName = Options.TypeName;


            // Selects rows of this type that no DetectChanges match or acceptance insert flagged
            // during the run. The true argument buffers all rows before yielding, and the query
            // starts only when enumeration does.
            foreach (UploadHash hashEntity in conn.Query<UploadHash>("SELECT * FROM ObjectHashesV2 WHERE TypeName = @TypeName AND WasChangeDetectedThisRun = 0", new
            {
                TypeName = typeName
            }, trans, true))
            {
                // Deleted results have a null Object and IsTracked true, which routes them to the
                // DELETE branch on acceptance.
                yield return new SqliteChangeDetectionResult(null, hashEntity.ObjectIdentifier, ChangeDetectionResultType.Deleted, true, hash);
            }
        }

        /// <summary>
        /// Returns Connection when already set, and otherwise opens a fresh connection on each
        /// call.
        /// </summary>
        public SQLiteConnection GetOpenConnection()
        {
            if (Connection != null)
            {
                return Connection;
            }

            string connectionString = "Data Source=" + Options.DatabaseFilePath + ";Version=3;";

            // When DIFFYCACHE_JOURNALMODE is non-blank, its value is appended as the journal mode,
            // e.g. DELETE adds "journal mode=DELETE;".
            if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE")))
            {
                connectionString += "journal mode=" + Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE") + ";";
            }

            // The second argument is true only for paths starting with two backslashes, as UNC
            // share paths do.
            var connection =
                new SQLiteConnection(connectionString,
                    Options.DatabaseFilePath.StartsWith(@"\\"));

            connection.Open();
            return connection;
        }

        /// <summary>
        /// Opens and stores the shared connection, then creates the table and indexes on it before
        /// the transaction exists. The IF NOT EXISTS forms leave an existing schema and its rows
        /// intact.
        /// </summary>
        public void RunSetupScripts()
        {
            CreateSqliteDatabaseIfNotExists();
            Connection = GetOpenConnection();

            string sql = @"CREATE TABLE IF NOT EXISTS ObjectHashesV2 (Id INTEGER PRIMARY KEY AUTOINCREMENT, TypeName varchar(100), ObjectIdentifier varchar(100), Hash varchar(1000), WasChangeDetectedThisRun bit DEFAULT 0)";
            Connection.Execute(sql);

            // One row per type and identifier, which the single-row lookup in DetectChanges
            // depends on.
            sql = "CREATE UNIQUE INDEX IF NOT EXISTS TypeNameKeyIndex ON ObjectHashesV2(TypeName, ObjectIdentifier)";
            Connection.Execute(sql);


            // Backs the per-type flag filters in deletion inference and CommitAsync.
            sql = "CREATE INDEX IF NOT EXISTS TypeNameDateIndex ON ObjectHashesV2(TypeName, WasChangeDetectedThisRun)";
            Connection.Execute(sql);
        }

        /// <summary>
        /// Creates missing parent directories, then an empty database file; an existing file is not
        /// touched.
        /// </summary>
        private void CreateSqliteDatabaseIfNotExists()
        {
            if (!File.Exists(Options.DatabaseFilePath))
            {
                FileInfo fileInfo = new FileInfo(Options.DatabaseFilePath);
                Directory.CreateDirectory(fileInfo.DirectoryName);
                SQLiteConnection.CreateFile(Options.DatabaseFilePath);
            }
        }

        /// <summary>
        /// An already disposed transaction or connection is tolerated so the remaining cleanup
        /// still runs. After _disposed is set, repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    Transaction.Dispose();
                }
                catch (ObjectDisposedException) { }
                try
                {
                    Connection.Dispose();
                }
                catch (ObjectDisposedException) { }
                _disposed = true;

                // just incase some object tries to access our disposed connection / transaction in their own disposal

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
