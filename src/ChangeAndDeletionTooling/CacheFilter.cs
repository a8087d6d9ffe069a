/*
 * Decides which JSON objects have changed since the last run by keeping one stored hash per object
 * identifier in a local SQLite file. The constructor works out the file location, and the nested
 * setup class creates the file, table and index before any query runs. FilterOutUnchanged walks
 * the input lazily. For each object it looks up the row by the joined identifier and the
 * configured type name, inserts or updates the stored hash, and yields only new or changed objects
 * as upsert records. DeleteHash removes stored rows for the given objects, so those objects count
 * as new the next time they appear.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ChangeAndDeletionTooling
{
    [Obsolete("Use SqliteChangeDetector instead")]
    public class CacheFilter
    {
        /// <summary>
        /// Full folder: the storage root joined with the caller's relative path.
        /// </summary>
        private string DirectoryName { get; }

        private string DatabaseName { get; }
        /// <summary>
        /// With relative path a\b and database name testDb, this is the storage root followed by
        /// a\b\testDb.sqlite.
        /// </summary>
        private string DatabaseFileName => Path.Combine(DirectoryName, DatabaseName);
        private string HashTableName { get; }
        /// <summary>
        /// JSON paths read from each token; their values joined by slashes form the stored
        /// ObjectIdentifier.
        /// </summary>
        private IEnumerable<string> UniqueProperties { get; }
        /// <summary>
        /// Written into every row so several kinds of objects can share one table; every select,
        /// update and delete filters on it.
        /// </summary>
        private string TypeName { get; }
        private JTokenEqualityComparer JsonTokenComparer { get; }

        public class UploadHash
        {
            public int Id { get; set; }
            public string TypeName { get; set; }
            public string ObjectIdentifier { get; set; }
            public long Hash { get; set; }
            public bool Deleted { get; set; }
            public DateTime LastDiffCheckUtc { get; set; }
        }

        /// <summary>
        /// Prepares the database file and schema; it must finish before any query, so the
        /// CacheFilter constructor calls RunSetupScripts straight away.
        /// </summary>
        internal class SqlLiteDatabaseConstructor
        {
            private string DirectoryName { get; }
            private string DatabaseFileName { get; }

            private string HashTableName { get; }

            internal SqlLiteDatabaseConstructor(string directoryName, string databaseFileName)
            {
                if (string.IsNullOrWhiteSpace(directoryName))
                {
                    throw new ArgumentException("Value cannot be null or whitespace. Must provide directoryName", "directoryName");
                }

                if (string.IsNullOrWhiteSpace(databaseFileName))
                {
                    throw new ArgumentException("Value cannot be null or whitespace. Must provide databaseName for eg. testDb", "databaseFileName");
                }

                DirectoryName = directoryName;
                DatabaseFileName = databaseFileName;
                HashTableName = "UploadHashs";
            }

            public void RunSetupScripts()
            {
                CreateSqliteDatabaseIfNotExists();

                // The second argument is true for paths starting with a double backslash, which
                // changes how the connection string is parsed.
                using (var connection = new SQLiteConnection($"Data Source={DatabaseFileName};Version=3;", DatabaseFileName.StartsWith(@"\\")))
                {
                    connection.Open();

                    // IF NOT EXISTS makes the script repeatable, so building a filter over an
                    // existing database keeps its stored hashes.
                    var createUploadHashTable = $"CREATE TABLE IF NOT EXISTS {HashTableName} (Id INTEGER PRIMARY KEY AUTOINCREMENT, " + 
                    "TypeName varchar(100), ObjectIdentifier varchar(500), Hash bigint, Deleted int)";
                    connection.Execute(createUploadHashTable);

                    // The index covers the (TypeName, ObjectIdentifier) pair that every lookup
                    // filters on; it is not unique, so it does not block duplicate pairs.
                    var createUploadHashIndex = $"CREATE INDEX IF NOT EXISTS TypeNameKeyIndex ON {HashTableName}(TypeName,ObjectIdentifier)";
                    connection.Execute(createUploadHashIndex);
                }
            }

            private void CreateSqliteDatabaseIfNotExists()
            {
                // CreateDirectory does nothing when the folder exists, and an empty file is
                // created only when none is present, so existing data is not overwritten.
                if (!File.Exists(DatabaseFileName))
                {
                    Directory.CreateDirectory(DirectoryName);
                    SQLiteConnection.CreateFile(DatabaseFileName);
                }
            }
        }

        public CacheFilter(string relativeStoragePath, string databaseName, IEnumerable<string> uniqueProperties, string typeName)
        {
            if(string.IsNullOrWhiteSpace(relativeStoragePath))
            {
                throw new ArgumentException("Value cannot be null or whitespace. Must provide relativeStoragePath for eg. foldername1\\foldername2", "relativeStoragePath");
            }

            if (string.IsNullOrWhiteSpace(databaseName))
            {
                throw new ArgumentException("Value cannot be null or whitespace. Must provide databaseName for eg. testDb", "databaseName");
            }

            // When SqliteDbLocation is unset or blank, the shared application-data folder becomes
            // the root.
            var environmentVar = Environment.GetEnvironmentVariable("SqliteDbLocation");

            var sqliteLocation = string.IsNullOrWhiteSpace(environmentVar) ? 
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : 
                environmentVar;

            DirectoryName = Path.Combine(sqliteLocation, relativeStoragePath);
            DatabaseName = databaseName + ".sqlite";
            HashTableName = "UploadHashs";

            TypeName = typeName;
            UniqueProperties = uniqueProperties;

            var sqlLitePreConstructor = new SqlLiteDatabaseConstructor(DirectoryName, DatabaseFileName);
            sqlLitePreConstructor.RunSetupScripts();

            JsonTokenComparer = new JTokenEqualityComparer();
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates. The commit is reached
        /// only after the last input item, so stopping early disposes the transaction without
        /// committing it.
        /// </summary>
        public IEnumerable<object> FilterOutUnchanged(IEnumerable<JToken> objs)
        {
            using (var conn = GetOpenConnection())
            {
                using (var trans = conn.BeginTransaction())
                {
                    foreach(var obj in objs)
                    {
                        var uniquePropertyValue = GetUniquePropertyValue(obj);
                        var newHashCode = GetHashCode(obj);
                        // The query runs inside the open transaction and sees rows written earlier
                        // in this pass, so a repeated identifier in one input is compared with the
                        // hash just stored.
                        UploadHash dbHash = conn.QuerySingleOrDefault<UploadHash>(SqlSelect, new { TypeName = TypeName, ObjectIdentifier = uniquePropertyValue }, trans);
                        if(dbHash == null)
                        {
                            conn.Execute(SqlInsert, new { TypeName = TypeName, ObjectIdentifier = uniquePropertyValue, Hash = newHashCode, Deleted = false }, trans);
                            yield return new { type = "upsert", obj = obj };
                        }
                        else
                        {
                            // Equal hashes mean the object is unchanged: nothing is written and
                            // the object is not yielded.
                            if(dbHash.Hash == newHashCode)
                            {
                                continue;
                            }

                            dbHash.Hash = newHashCode;
                            conn.Execute(SqlUpdate, new { TypeName = dbHash.TypeName, ObjectIdentifier = dbHash.ObjectIdentifier, Hash = dbHash.Hash, Deleted = dbHash.Deleted }, trans);
                            yield return new { type = "upsert", obj = obj };
                        }
                    }

                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Each object gets its own short transaction, and a row is removed only if the select
        /// finds one for this type and identifier.
        /// </summary>
        public void DeleteHash(IEnumerable<JToken> objs)
        {
            using (var conn = GetOpenConnection())
            {
                foreach(var obj in objs)
                {
                    var uniquePropertyValue = GetUniquePropertyValue(obj);
                    using (var trans = conn.BeginTransaction())
                    {
                        if(conn.QuerySingleOrDefault<UploadHash>(SqlSelect, new { TypeName = TypeName, ObjectIdentifier = uniquePropertyValue }, trans) != null)
                        {
                            conn.Execute(SqlDelete, new { TypeName = TypeName, ObjectIdentifier = uniquePropertyValue });
                        }

                        trans.Commit();
                    }
                }
            }
        }

        private string SqlSelect =>
            $"SELECT * FROM {HashTableName} WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier";

        private string SqlInsert =>
            $"INSERT INTO {HashTableName} (TypeName, ObjectIdentifier, Hash, Deleted) VALUES (@TypeName, @ObjectIdentifier, @Hash, @Deleted)";

        private string SqlUpdate =>
            $"UPDATE {HashTableName} SET Hash = @Hash, Deleted = @Deleted WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier";

        private string SqlDelete =>
            $"DELETE FROM {HashTableName} WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier";

        /// <summary>
        /// JTokenEqualityComparer hashes structure and values, so equal JSON gives equal hashes;
        /// its int result is widened to long to match the Hash column.
        /// </summary>
        private long GetHashCode(JToken jToken)
        {
            return JsonTokenComparer.GetHashCode(jToken);
        }

        public SQLiteConnection GetOpenConnection()
        {
            var conn = new SQLiteConnection($"Data Source={DatabaseFileName};Version=3;", DatabaseFileName.StartsWith(@"\\"));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Each path is resolved with SelectToken, and a missing path gives null, which joins as an
        /// empty segment: paths id and region on {"id":5} give "5/", and on {"id":5,"region":"eu"}
        /// give "5/eu".
        /// </summary>
        private string GetUniquePropertyValue(JToken jToken)
        {
            return string.Join("/", UniqueProperties.Select(jToken.SelectToken));
        }
    }
}
