using System;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Options for <see cref="SqliteDbAccessor"/>
    /// </summary>
    public class SqliteDatabaseOptions
    {
        /// <summary>
        /// Instantiate <see cref="SqliteDatabaseOptions"/>
        /// </summary>
        public SqliteDatabaseOptions(string databaseFilePath)
        {
            // Only emptiness is checked here. The file and its folder are created later by the
            // detector if they are missing.
            if (string.IsNullOrWhiteSpace(databaseFilePath))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(databaseFilePath));
            }

            DatabaseFilePath = databaseFilePath;
        }

        /// <summary>
        /// Path to the sqlite database file
        /// </summary>
        public string DatabaseFilePath { get; }
    }
}
