using System;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Options for <see cref="SqliteObjectChangeDetectorV2"/>
    /// </summary>
    public class SqliteChangeDetectorOptionsV2 : SqliteDatabaseOptions
    {
        /// <summary>
        /// Instantiate <see cref="SqliteChangeDetectorOptionsV2"/>
        /// </summary>
        /// <param name="databaseFilePath">Path to the sqlite database file</param>
        /// <param name="typeName">Extra context around what "type" of objects you're inserting so the same database and table can be used everywhere</param>
        /// <param name="hashResolver">
        /// <para>
        /// Function that takes an object and attempts to calculate some type of unique id for that object.
        /// </para>
        /// <para>
        /// This is used to check if the object has changed since we last saw it. If these values changed for otherwise identical objects then that's how we know we've seen the object before, but something in it changed.
        /// </para>
        /// </param>
        /// <param name="uniqueValueResolver">
        /// <para>
        /// Function that takes an object, and provides some type of string unique identifier that can be used to look up the object in a database.
        /// This is used to look up the object in the "ObjectHashesV2" table and match the hash provided against the entity in the database.
        /// </para>
        /// </param>
        public SqliteChangeDetectorOptionsV2(string databaseFilePath, string typeName, Func<object, string> hashResolver, Func<object, string> uniqueValueResolver) : base(databaseFilePath)
        {
            // The base constructor has already checked the path, so a blank path is reported
            // before a blank type name. Whitespace-only names are rejected too, since every query
            // filters rows by this name.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(typeName));
            }

            TypeName = typeName;
            // The hash is a string compared by ordinal equality with the stored one, so the
            // resolver must give the same text for objects that count as equal.
            HashResolver = hashResolver ?? throw new ArgumentNullException(nameof(hashResolver));
            // Both resolvers are required here, so a missing one fails at construction rather than
            // partway through a run.
            UniqueValueResolver = uniqueValueResolver ?? throw new ArgumentNullException(nameof(uniqueValueResolver));
        }

        /// <summary>
        /// Extra context around what "type" of objects you're inserting so the same database and table can be used everywhere
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// <para>
        /// Function that takes an object and attempts to calculate some type of unique id for that object.
        /// </para>
        /// <para>
        /// This is used to check if the object has changed since we last saw it. If these values changed for otherwise identical objects then that's how we know we've seen the object before, but something in it changed.
        /// </para>
        /// </summary>
        public Func<object, string> HashResolver { get; }

        /// <summary>
        /// <para>
        /// Function that takes an object, and provides some type of string unique identifier that can be used to look up the object in a database
        /// </para>
        /// </summary>
        public Func<object, string> UniqueValueResolver { get; }
    }
}
