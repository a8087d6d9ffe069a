/*
 * Tracks, in a SQLite table, one stored integer hash per pair of type name and object identifier,
 * so that repeated runs can classify each input object as created, updated, unchanged or deleted.
 * A run is a fixed sequence on one instance: fully enumerate DetectChanges, enumerate
 * InferDeletedObjectsFromChangeDetectedObjects, pass the accepted results to
 * MarkChangeDetectedResultAsAcceptedAsync, then call CommitAsync. The WasChangeDetectedThisRun
 * column is the state shared between these steps. DetectChanges and inserts set it to 1, deletion
 * inference reads rows still at 0, and CommitAsync resets it for the type. All later reads and
 * writes go through the Connection and the Transaction opened in the constructor.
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

namespace ChangeAndDeletionTooling
{
    public class SqliteObjectChangeDetector : IObjectChangeDetector
    {
        /// <summary>
        /// Remembers whether a row already existed (IsTracked) and which detector instance produced
        /// the result. MarkChangeDetectedResultAsAcceptedAsync uses this to choose between insert,
        /// update and delete, and to reject results from other instances.
        /// </summary>
        private class SqliteChangeDetectionResult : ChangeDetectionResult
        {

            public bool IsTracked { get; }

            /// <summary>
            /// Value of GetHashCode on the producing detector, compared against the accepting
            /// detector's own GetHashCode.
            /// </summary>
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
        /// Row shape Dapper maps from SELECT * on ObjectHashes. Hash is long to match the bigint
        /// column, and the int from HashResolver is widened when compared with it.
        /// </summary>
        private class UploadHash
        {
            public int Id { get; set; }
            public string TypeName { get; set; }
            public string ObjectIdentifier { get; set; }
            public long Hash { get; set; }
            public bool WasChangeDetectedThisRun { get; set; }
        }

        private bool _disposed = false;

        const string HashTableName = "ObjectHashes";

        public SQLiteConnection Connection { get; }
        public SQLiteTransaction Transaction { get; }
        public SqliteChangeDetectorOptions Options { get; }


        /// <summary>
        /// Setup creates the file, the table and the indexes before the working connection and its
        /// transaction are opened, so later queries find the table. Connection is still null while
        /// RunSetupScripts runs, so GetOpenConnection there opens a separate connection from the
        /// one assigned here.
        /// </summary>
        public SqliteObjectChangeDetector(SqliteChangeDetectorOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            RunSetupScripts();
            Connection = GetOpenConnection();
            Transaction = Connection.BeginTransaction();
        }

        /// <summary>
        /// Lazy iterator: no query runs and no row is flagged until the caller enumerates, and each
        /// object is looked up and flagged only when its result is requested. Rows for objects that
        /// are never reached stay at 0, and InferDeletedObjectsFromChangeDetectedObjects then
        /// reports them as deleted.
        /// </summary>
        public IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects)
        {
            // Stamped into every result so that acceptance can check the result came from this
            // instance.
            int hash = GetHashCode();

            var conn = Connection;
            var trans = Transaction;
            string typeName = Options.TypeName;

            foreach (var obj in inputObjects)
            {
                string uniqueValue = Options.UniqueValueResolver(obj);
                int serializedHash = Options.HashResolver(obj);

                var lookupKey = new {
                    TypeName = typeName,
                    ObjectIdentifier = uniqueValue
                };

                // The unique index on (TypeName, ObjectIdentifier) keeps this lookup at zero or
                // one row. It runs before any insert, so an identifier repeated within one input
                // yields two Created results.
                UploadHash uploadHash = conn.QuerySingleOrDefault<UploadHash>("SELECT * FROM ObjectHashes WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);

                // not tracked (already), create

                if (uploadHash == null)
                {
                    // IsTracked false routes this result to an INSERT on acceptance.
                    yield return new SqliteChangeDetectionResult(obj, uniqueValue, ChangeDetectionResultType.Created, false, hash);
                }
                else
                {
                    // mark as tracked

                    conn.Execute("UPDATE ObjectHashes SET WasChangeDetectedThisRun = 1 WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);

                    // Example: a stored Hash of 42 and a current HashResolver result of 42 give
                    // Unchanged, while 43 gives Updated.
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
            // Throws once Dispose has run, before any SQL is attempted.
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            var conn = Connection;
            var trans = Transaction;

            foreach (ChangeDetectionResult cdr in changeDetectionResults)
            {
                // Rejects results of any other type and results whose stamped instance hash
                // differs from this detector's, such as results produced by another detector.
                if (!(cdr is SqliteChangeDetectionResult sqr) || sqr.ChangeDetectorInstanceHash != GetHashCode())
                {
                    throw new InvalidOperationException("The provided change detection result is not tracked by this instance of SqliteObjectChangeDetector.");
                }

                string typeName = Options.TypeName;

                // IsTracked true means a row existed when the result was made: Deleted results
                // remove that row, while Updated and Unchanged results rewrite its hash.
                if (sqr.IsTracked)
                {
                    if (sqr.Type == ChangeDetectionResultType.Deleted)
                    {

                        var lookupKey = new
                        {
                            TypeName = typeName,
                            ObjectIdentifier = sqr.UniqueValue
                        };

                        conn.Execute("DELETE FROM ObjectHashes WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);
                    }
                    else
                    {
                        // HashResolver runs again on the object instead of reusing the hash
                        // compared in DetectChanges, so the stored value reflects the object at
                        // acceptance time.
                        var lookupKey = new
                        {
                            TypeName = typeName,
                            Hash = Options.HashResolver(cdr.Object),
                            ObjectIdentifier = cdr.UniqueValue
                        };

                        conn.Execute("UPDATE ObjectHashes SET Hash = @Hash WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier", lookupKey, trans);
                    }

                }
                else
                {
                    // Created results are inserted with the flag already at 1, so the new row is
                    // not inferred as deleted before CommitAsync. A second insert of the same key
                    // violates the unique index and throws.
                    var insertParam = new
                    {
                        TypeName = typeName,
                        Hash = Options.HashResolver(cdr.Object),
                        ObjectIdentifier = cdr.UniqueValue
                    };

                    conn.Execute("INSERT INTO ObjectHashes (TypeName, ObjectIdentifier, Hash, WasChangeDetectedThisRun) VALUES (@TypeName, @ObjectIdentifier, @Hash, 1)", insertParam, trans);
                }
            }

            // The work above is synchronous, so the returned Task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the per-run flag on every row of this type so the next run starts with all rows
        /// unseen. It then commits the one transaction begun in the constructor; nothing in this
        /// class begins another.
        /// </summary>
        public async Task CommitAsync()
        {
            await Connection.ExecuteAsync("UPDATE ObjectHashes SET WasChangeDetectedThisRun = 0 WHERE TypeName = @TypeName", new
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


            // Rows still at 0 were neither matched by DetectChanges nor inserted on acceptance
            // during this run. The final true asks Dapper to buffer, so all rows are read before
            // the first result is yielded, and the query runs only once enumeration starts.
            foreach (UploadHash hashEntity in conn.Query<UploadHash>("SELECT * FROM ObjectHashes WHERE TypeName = @TypeName AND WasChangeDetectedThisRun = 0", new
            {
                TypeName = typeName
            }, trans, true))
            {
                // Deleted results carry a null Object and IsTracked true, which sends them to the
                // DELETE branch on acceptance.
                yield return new SqliteChangeDetectionResult(null, hashEntity.ObjectIdentifier, ChangeDetectionResultType.Deleted, true, hash);
            }
        }

        /// <summary>
        /// Returns the existing Connection once it is set, and otherwise opens a new connection on
        /// every call.
        /// </summary>
        public SQLiteConnection GetOpenConnection()
        {
            if (Connection != null)
            {
                return Connection;
            }

            string connectionString = "Data Source=" + Options.DatabaseFilePath + ";Version=3;";

            // A non-blank DIFFYCACHE_JOURNALMODE environment variable is appended as a journal
            // mode setting; for example, WAL adds "journal mode=WAL;".
            if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE")))
            {
                connectionString += "journal mode=" + Environment.GetEnvironmentVariable("DIFFYCACHE_JOURNALMODE") + ";";
            }

            // The second argument is true only for paths that start with two backslashes, such as
            // UNC share paths.
            var connection =
                new SQLiteConnection(connectionString,
                    Options.DatabaseFilePath.StartsWith(@"\\"));

            connection.Open();
            return connection;
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this against an existing database keeps
        /// its table, indexes and rows. These statements run outside the transaction.
        /// </summary>
        public void RunSetupScripts()
        {
            CreateSqliteDatabaseIfNotExists();
            var conn = GetOpenConnection();

            string sql = @"CREATE TABLE IF NOT EXISTS ObjectHashes (Id INTEGER PRIMARY KEY AUTOINCREMENT, TypeName varchar(100), ObjectIdentifier varchar(100), Hash bigint, WasChangeDetectedThisRun bit DEFAULT 0)";
            conn.Execute(sql);

            // Enforces one row per type and identifier, which the single-row lookup in
            // DetectChanges relies on.
            sql = "CREATE UNIQUE INDEX IF NOT EXISTS TypeNameKeyIndex ON ObjectHashes(TypeName, ObjectIdentifier)";
            conn.Execute(sql);


            // Serves the per-type flag filters used by deletion inference and CommitAsync.
            sql = "CREATE INDEX IF NOT EXISTS TypeNameDateIndex ON ObjectHashes(TypeName, WasChangeDetectedThisRun)";
            conn.Execute(sql);
        }

        /// <summary>
        /// Creates any missing parent directories and then the empty database file; an existing
        /// file is left as it is.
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
        /// Each disposal is wrapped so that an already disposed transaction or connection does not
        /// stop the rest. Once _disposed is set, later calls do nothing.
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
