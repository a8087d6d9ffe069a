/*
 * Sorts input objects into created, updated or unchanged by comparing them with per-identifier
 * hashes stored in a SQLite table, and later reports stored identifiers that the run did not see
 * as deleted. The constructor prepares the schema, then opens one connection and one transaction
 * that every later query of the instance shares, and records a single UTC timestamp for the run.
 * DetectChanges stamps every row it matches or inserts with that timestamp.
 * InferDeletedObjectsFromChangeDetectedObjects relies on those stamps, so it has to run after
 * DetectChanges has been fully enumerated. None of the run's changes persist until
 * AcceptChangeDetectionResultsAsync commits the transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using Dapper;

namespace ChangeAndDeletionTooling
{
    [Obsolete("Use SqliteObjectChangeDetector instead")]
    public class SqliteChangeDetector : IChangeDetector, IDisposable
    {
        /// <summary>
        /// Set by Dispose; AcceptChangeDetectionResultsAsync checks it before committing.
        /// </summary>
        private bool _disposed;
        public SQLiteConnection Connection { get; }
        public SQLiteTransaction Transaction { get; }
        public SqliteChangeDetectorOptions Options { get; }
        /// <summary>
        /// Run marker written into LastDiffCheckUtc of every matched or inserted row; rows holding
        /// any other value were not seen in this run.
        /// </summary>
        public DateTime FilterDateTime { get; }

        private const string HashTableName = "ObjectHashes";

        public SqliteChangeDetector(SqliteChangeDetectorOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            // RunSetupScripts runs while Connection is still null, so GetOpenConnection gives it a
            // separate new connection; the shared connection opens only after the schema exists.
            RunSetupScripts();
            Connection = GetOpenConnection();
            Transaction = Connection.BeginTransaction();
            FilterDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Lazy: each object is looked up, written and classified only when the caller pulls its
        /// result, so a partly enumerated sequence leaves the remaining rows with an older
        /// timestamp.
        /// </summary>
        public IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects)
        {
            var conn = Connection;
            var trans = Transaction;
            var typeName = Options.TypeName;

            foreach (var obj in inputObjects)
            {
                // Together with TypeName this string is the lookup key, so the resolver has to
                // return the same value that earlier runs stored for the same object.
                var uniquePropertyValue = Options.UniqueValueResolver(obj);
                var newHashCode = Options.HashResolver(obj);
                
                // The query runs in the shared transaction, so rows written earlier in this run
                // are visible; a repeated identifier is compared with the hash just stored.
                var dbHash = conn.QuerySingleOrDefault<UploadHash>(
                $"SELECT * FROM {HashTableName} WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier",
                new
                {
                    TypeName = typeName,
                    ObjectIdentifier = uniquePropertyValue
                },
                trans);
                
                if (dbHash == null)
                {
                    conn.Execute(
                        $"INSERT INTO {HashTableName} (TypeName, ObjectIdentifier, Hash, LastDiffCheckUtc) VALUES (@TypeName, @ObjectIdentifier, @Hash, @LastDiffCheckUtc)",
                        new
                        {
                            TypeName = typeName,
                            ObjectIdentifier = uniquePropertyValue,
                            Hash = newHashCode,
                            LastDiffCheckUtc = FilterDateTime
                        },
                        trans);

                    yield return new ChangeDetectionResult(obj, uniquePropertyValue, ChangeDetectionResultType.Created);
                }
                else
                {
                    // Example: a stored hash of 42 and a new hash of 17 gives Updated and stores
                    // 17, while 42 against 42 gives Unchanged.
                    if (dbHash.Hash != newHashCode)
                    {
                        dbHash.Hash = newHashCode;
                        conn.Execute(
                            $"UPDATE {HashTableName} SET Hash = @Hash, LastDiffCheckUtc = @LastDiffCheckUtc WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier",
                            new
                            {
                                TypeName = dbHash.TypeName,
                                ObjectIdentifier = dbHash.ObjectIdentifier,
                                Hash = dbHash.Hash,
                                LastDiffCheckUtc = FilterDateTime
                            },
                            trans);

                        yield return new ChangeDetectionResult(obj, uniquePropertyValue, ChangeDetectionResultType.Updated);
                        
                    }
                    else
                    {
                        // Unchanged rows still get this run's timestamp; without it they would
                        // match the deletion query and be reported as deleted.
                        conn.Execute(
                            $"UPDATE {HashTableName} SET LastDiffCheckUtc = @LastDiffCheckUtc WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier",
                            new
                            {
                                TypeName = dbHash.TypeName,
                                ObjectIdentifier = dbHash.ObjectIdentifier,
                                LastDiffCheckUtc = FilterDateTime
                            },
                            trans);

                        yield return new ChangeDetectionResult(obj, uniquePropertyValue, ChangeDetectionResultType.Unchanged);
                    }
                }
            }
        }

        /// <summary>
        /// Call this only after a complete DetectChanges pass on the same instance: any row of this
        /// TypeName whose timestamp differs from FilterDateTime is treated as gone.
        /// </summary>
        public IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects()
        {
            var conn = Connection;
            var trans = Transaction;
            var typeName = Options.TypeName;

            // NOTE! Dapper doesn't handle IDataReader results as streaming, so this query will blow up if you don't provide buffered = true!
            // Source: https://github.com/DapperLib/Dapper/issues/819
            var deletedCandidates = conn.Query<UploadHash>(
                $"SELECT * FROM {HashTableName} WHERE TypeName = @TypeName AND LastDiffCheckUtc <> @LastDiffCheckUtc",
                new
                {
                    LastDiffCheckUtc = FilterDateTime,
                    TypeName = typeName,
                },
                trans, buffered: true);

            // Each row's delete runs after its result is yielded, when the caller asks for the
            // next item, so the last row is removed only if the caller keeps enumerating to the
            // end.
            foreach (var deleted in deletedCandidates)
            {
                // Ideally this would be if InferDeletedObjectsFromChangeDetectedObjects succeeds, after caller is successful,
                // but I don't know how I can do the execute after the downstream caller finishes properly
                yield return new ChangeDetectionResult(null, deleted.ObjectIdentifier, ChangeDetectionResultType.Deleted);

                conn.Execute(
                    $"DELETE FROM {HashTableName} WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier",
                    new
                    {
                        TypeName = typeName,
                        ObjectIdentifier = deleted.ObjectIdentifier
                    },
                    trans);
            }
        }

        /// <summary>
        /// Commits the shared transaction, making every insert, update and delete of this run
        /// durable; the work is done synchronously and an already completed task is returned.
        /// </summary>
        public Task AcceptChangeDetectionResultsAsync()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            Transaction.Commit();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the shared connection once it exists; before that, each call opens a new one.
        /// </summary>
        public SQLiteConnection GetOpenConnection()
        {
            if (Connection != null)
            {
                return Connection;
            }

            var conn = new SQLiteConnection($"Data Source={Options.DatabaseFilePath};Version=3;", Options.DatabaseFilePath.StartsWith(@"\\"));
            conn.Open();
            return conn;
        }

        public void RunSetupScripts()
        {
            CreateSqliteDatabaseIfNotExists();
            
            var connection = GetOpenConnection();

            var createUploadHashTable = $"CREATE TABLE IF NOT EXISTS {HashTableName} (Id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                        "TypeName varchar(100), ObjectIdentifier varchar(100), Hash bigint, LastDiffCheckUtc datetime)";
            connection.Execute(createUploadHashTable);

            // The unique index allows one row per TypeName and identifier, which keeps the lookup
            // in DetectChanges from ever matching several rows, a case where QuerySingleOrDefault
            // throws.
            var createUploadHashIndex = $"CREATE UNIQUE INDEX IF NOT EXISTS TypeNameKeyIndex ON {HashTableName}(TypeName,ObjectIdentifier)";
            connection.Execute(createUploadHashIndex);

            // Serves the deletion query, which filters on TypeName and LastDiffCheckUtc.
            var createUploadHashDateIndex = $"CREATE INDEX IF NOT EXISTS TypeNameDateIndex ON {HashTableName}(TypeName,LastDiffCheckUtc)";
            connection.Execute(createUploadHashDateIndex);
        }

        private void CreateSqliteDatabaseIfNotExists()
        {
            // The parent folder is created first because the database file cannot be created in a
            // folder that does not exist.
            if (!File.Exists(Options.DatabaseFilePath))
            {
                var fi = new FileInfo(Options.DatabaseFilePath);
                Directory.CreateDirectory(fi.DirectoryName);
                SQLiteConnection.CreateFile(Options.DatabaseFilePath);
            }
        }

        /// <summary>
        /// Row shape that Dapper maps query results onto; the property names match the table's
        /// column names.
        /// </summary>
        private class UploadHash
        {
            public int Id { get; set; }
            public string TypeName { get; set; }
            public string ObjectIdentifier { get; set; }
            public long Hash { get; set; }
            public DateTime LastDiffCheckUtc { get; set; }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    // Disposing a transaction that was never committed rolls it back, so a run
                    // that was never accepted leaves no result rows behind.
                    Transaction?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // This means that AcceptChangeDetectionResultsAsync has been called already
                }

                try
                {
                    Connection?.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // This means that AcceptChangeDetectionResultsAsync has been called already
                }

                _disposed = true;
                // Forces a collection and waits for finalizers, so objects waiting on finalization
                // are handled before Dispose returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
