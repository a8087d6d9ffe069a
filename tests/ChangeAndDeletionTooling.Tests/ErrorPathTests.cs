/*
 * Checks the argument and state errors of the detectors, options, results and cache filter. It
 * also checks that the journal mode environment variable sets the journal mode of database files
 * created by three entry points. Options are built with stub resolvers, so no test here depends on
 * hash or unique values. Disposal and detector identity are tested through detectors from the
 * shared factory in JobTests. The journal test clears the variable in a finally block, because the
 * variable is process-wide and other tests expect the default mode.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Xunit;

namespace ChangeAndDeletionTooling.Tests
{
    /// <summary>
    /// The error paths, and the journal mode setting, that ../shared/jobs.md lists
    /// </summary>
    public class ErrorPathTests
    {
        /// <summary>
        /// The stub resolvers satisfy the constructors' null checks, and their return values are
        /// never read.
        /// </summary>
        private static readonly Func<object, int> IntHash = obj => 0;
        private static readonly Func<object, string> StringHash = obj => "";
        private static readonly Func<object, string> UniqueValue = obj => "";

        [Fact]
        public void Options_RejectBlankTextAndNullResolvers()
        {
            Assert.Throws<ArgumentException>(() => new SqliteDatabaseOptions(" "));
            Assert.Throws<ArgumentException>(() => new SqliteChangeDetectorOptions("a.sqlite", " ", IntHash, UniqueValue));
            Assert.Throws<ArgumentException>(() => new SqliteChangeDetectorOptionsV2("a.sqlite", " ", StringHash, UniqueValue));
            Assert.Throws<ArgumentNullException>(() => new SqliteChangeDetectorOptions("a.sqlite", "Item", null, UniqueValue));
            Assert.Throws<ArgumentNullException>(() => new SqliteChangeDetectorOptions("a.sqlite", "Item", IntHash, null));
            Assert.Throws<ArgumentNullException>(() => new SqliteChangeDetectorOptionsV2("a.sqlite", "Item", null, UniqueValue));
            Assert.Throws<ArgumentNullException>(() => new SqliteChangeDetectorOptionsV2("a.sqlite", "Item", StringHash, null));

            Assert.Throws<ArgumentNullException>(() => new SqliteObjectChangeDetector(null));
            Assert.Throws<ArgumentNullException>(() => new SqliteObjectChangeDetectorV2(null));
            Assert.Throws<ArgumentNullException>(() => new SqliteChangeDetector(null));
        }

        [Fact]
        public void ChangeDetectionResult_RejectsBlankUniqueValueAndUndefinedType()
        {
            Assert.Throws<ArgumentException>(() => new ChangeDetectionResult(null, " ", ChangeDetectionResultType.Created));
            // The cast value is not a defined member of the enum, so this expects
            // InvalidEnumArgumentException rather than the ArgumentException that a blank unique
            // value produces.
            Assert.Throws<InvalidEnumArgumentException>(() => new ChangeDetectionResult(null, "1", (ChangeDetectionResultType)42));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MarkAccepted_RejectsOtherDetectorsResultsAndDisposedDetector(bool stringHashes)
        {
            var items = new[] { new Item("1", "one"), new Item("2", "two") };

            // Each factory call creates its own database file, so the two detectors share no state
            // even though they see the same items.
            using (var detector = JobTests.NewDetectorFactory(stringHashes)())
            using (var other = JobTests.NewDetectorFactory(stringHashes)())
            {
                var results = other.DetectChanges(items).ToList();
                // The results come from the other detector, so this detector rejects them even
                // though the items and unique values are identical.
                await Assert.ThrowsAsync<InvalidOperationException>(() => detector.MarkChangeDetectedResultAsAcceptedAsync(results));
                // A result built by hand is rejected too, even one whose object and unique value
                // match a real item.
                await Assert.ThrowsAsync<InvalidOperationException>(() => detector.MarkChangeDetectedResultAsAcceptedAsync(new[] { new ChangeDetectionResult(items[0], "1", ChangeDetectionResultType.Created) }));

                results = detector.DetectChanges(items).ToList();
                // The explicit Dispose runs before the end of the using block disposes the
                // detector again, so the test also requires a second Dispose not to throw.
                detector.Dispose();
                await Assert.ThrowsAsync<ObjectDisposedException>(() => detector.MarkChangeDetectedResultAsAcceptedAsync(results));
            }
        }

        [Fact]
        public void CacheFilter_RejectsBlankStoragePathOrDatabaseName()
        {
            Assert.Throws<ArgumentException>(() => new CacheFilter(" ", "items", new[] { "id" }, "Item"));
            Assert.Throws<ArgumentException>(() => new CacheFilter("cache", " ", new[] { "id" }, "Item"));
        }

        [Fact]
        public void JournalModeVariable_SetsTheJournalModeOfEachConnection()
        {
            // Each query opens a new connection, so it reports the mode stored in the file, not
            // one set on the connection that created it. WAL mode persists in the database file in
            // SQLite, while the default rollback mode is reported as "delete".
            string JournalMode(string databaseFilePath)
            {
                using (var conn = JobTests.OpenConnection(databaseFilePath))
                {
                    return conn.ExecuteScalar<string>("PRAGMA journal_mode;");
                }
            }

            // The variable must be set before the objects below create their files, because it is
            // read when each connection opens.
            Environment.SetEnvironmentVariable("DIFFYCACHE_JOURNALMODE", "WAL");

            try
            {
                // There is one new path for each of the three entry points, so each file is
                // created under the variable.
                var paths = Enumerable.Range(0, 3).Select(i => JobTests.NewDatabaseFilePath()).ToArray();
                new SqliteObjectChangeDetector(JobTests.IntOptions(paths[0])).Dispose();
                new SqliteObjectChangeDetectorV2(new SqliteChangeDetectorOptionsV2(paths[1], "Item", StringHash, UniqueValue)).Dispose();
                // The integrity check is used only because it opens a connection and so creates
                // the file through the accessor.
                Assert.True(new SqliteDbAccessor(new SqliteDatabaseOptions(paths[2])).DoesIntegrityCheckPass());

                Assert.All(paths, path => Assert.Equal("wal", JournalMode(path)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIFFYCACHE_JOURNALMODE", null);
            }

            var plain = JobTests.NewDatabaseFilePath();
            new SqliteObjectChangeDetector(JobTests.IntOptions(plain)).Dispose();
            // With the variable cleared, a file created by the same detector keeps SQLite's
            // default journal mode.
            Assert.Equal("delete", JournalMode(plain));
        }
    }
}
