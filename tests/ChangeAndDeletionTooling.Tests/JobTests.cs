/*
 * Drives the detectors through the runs described by the shared job list. Each test starts on a
 * new temporary database file. Helpers create the file paths, connections and detector factories;
 * a factory captures one options object, so every detector it returns works on the same file.
 * RunAsync performs one full run (detect, infer deletions, accept both, commit) and returns each
 * unique value with its result type. The tests chain such runs to check state across runs. Further
 * tests cover the older detector, the JSON cache filter, integrity repair and the property hash.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// environment variables are process wide, so tests that set them must not overlap with others
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChangeAndDeletionTooling.Tests
{
    /// <summary>
    /// Id is the unique value in every detector here. Tags is a list, and the hash test shows that
    /// the property hash ignores its contents.
    /// </summary>
    public class Item
    {
        public Item(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public List<string> Tags { get; set; }
    }

    /// <summary>
    /// One test for each job in ../shared/jobs.md, each on its own new database file
    /// </summary>
    public class JobTests
    {
        private const ChangeDetectionResultType Created = ChangeDetectionResultType.Created;
        private const ChangeDetectionResultType Updated = ChangeDetectionResultType.Updated;
        private const ChangeDetectionResultType Unchanged = ChangeDetectionResultType.Unchanged;
        private const ChangeDetectionResultType Deleted = ChangeDetectionResultType.Deleted;

        /// <summary>
        /// The GUID makes the path unique per call. The files are left in the temp directory.
        /// </summary>
        public static string NewDatabaseFilePath()
        {
            return Path.Combine(Path.GetTempPath(), "ChangeAndDeletionTooling.Tests-" + Guid.NewGuid() + ".sqlite");
        }

        public static SQLiteConnection OpenConnection(string databaseFilePath)
        {
            var conn = new SQLiteConnection($"Data Source={databaseFilePath};Version=3;");
            conn.Open();
            return conn;
        }

        public static SqliteChangeDetectorOptions IntOptions(string databaseFilePath)
        {
            // The cast means only Item objects may be passed to detectors built from these
            // options.
            return new SqliteChangeDetectorOptions(databaseFilePath, "Item", obj => BasicObjectHashCalculator.CalculateHashFromProperties(obj), obj => ((Item)obj).Id);
        }

        /// <summary>
        /// Makes a new database file and returns what makes one run on it: <see cref="SqliteObjectChangeDetector"/> with int hashes,
        /// or <see cref="SqliteObjectChangeDetectorV2"/> with serialized JSON as the hash
        /// </summary>
        public static Func<IObjectChangeDetector> NewDetectorFactory(bool stringHashes)
        {
            var databaseFilePath = NewDatabaseFilePath();

            if (stringHashes)
            {
                // The V2 hash is the item's full JSON text, so a change to any serialized
                // property, Tags included, gives a different hash.
                var optionsV2 = new SqliteChangeDetectorOptionsV2(databaseFilePath, "Item", JsonConvert.SerializeObject, obj => ((Item)obj).Id);
                // The lambda captures the options rather than a detector, so each call returns a
                // new detector on the same file, and later runs see what earlier ones committed.
                return () => new SqliteObjectChangeDetectorV2(optionsV2);
            }

            var options = IntOptions(databaseFilePath);
            return () => new SqliteObjectChangeDetector(options);
        }

        private static async Task<Dictionary<string, ChangeDetectionResultType>> RunAsync(Func<IObjectChangeDetector> newDetector, params Item[] items)
        {
            using (var detector = newDetector())
            {
                var changes = detector.DetectChanges(items).ToList();
                var deletions = detector.InferDeletedObjectsFromChangeDetectedObjects().ToList();
                // Each change must carry the exact instance that was passed in, found by its
                // unique value.
                Assert.All(changes, result => Assert.Same(items.Single(item => item.Id == result.UniqueValue), result.Object));
                // Deleted results carry no object, because the item was absent from this run.
                Assert.All(deletions, result => Assert.Null(result.Object));

                await detector.MarkChangeDetectedResultAsAcceptedAsync(changes);
                await detector.MarkChangeDetectedResultAsAcceptedAsync(deletions);
                await detector.CommitAsync();
                // ToDictionary throws on a repeated unique value, so a run that reports the same
                // item as both changed and deleted also fails the test.
                return changes.Concat(deletions).ToDictionary(result => result.UniqueValue, result => result.Type);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DetectChanges_ComparesWithWhatEarlierRunsAccepted(bool stringHashes)
        {
            var newDetector = NewDetectorFactory(stringHashes);

            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Created, ["2"] = Created },
                await RunAsync(newDetector, new Item("1", "one"), new Item("2", "two")));

            // Item "1" is identical, "2" changes its name from "two" to "TWO", and "3" is new, so
            // the results are Unchanged, Updated and Created.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Updated, ["3"] = Created },
                await RunAsync(newDetector, new Item("1", "one"), new Item("2", "TWO"), new Item("3", "three")));

            // a run that is never committed changes nothing
            using (var detector = newDetector())
            {
                var changes = detector.DetectChanges(new[] { new Item("3", "THREE"), new Item("4", "four") }).ToList();
                await detector.MarkChangeDetectedResultAsAcceptedAsync(changes);
            }

            // Run four still sees "3" as "three" and reports nothing for "4", which shows that the
            // uncommitted run stored nothing.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Unchanged, ["3"] = Unchanged },
                await RunAsync(newDetector, new Item("1", "one"), new Item("2", "TWO"), new Item("3", "three")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task InferDeletedObjects_ReportsWhatThisRunDidNotSeeUntilAccepted(bool stringHashes)
        {
            var newDetector = NewDetectorFactory(stringHashes);
            await RunAsync(newDetector, new Item("1", "one"), new Item("2", "two"), new Item("3", "three"));

            // Items "2" and "3", committed in the first run, are missing here, so they are
            // inferred as Deleted.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Deleted, ["3"] = Deleted },
                await RunAsync(newDetector, new Item("1", "one")));

            // The deletions were accepted and committed, so the records are gone and this run
            // reports no deletions.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged },
                await RunAsync(newDetector, new Item("1", "one")));

            // Because its record was removed, "2" counts as Created rather than Unchanged.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Created },
                await RunAsync(newDetector, new Item("1", "one"), new Item("2", "two")));
        }

        [Fact]
        public async Task OlderDetector_RecordsAsItGoesAndRemovesWhatItDidNotSee()
        {
            var options = IntOptions(NewDatabaseFilePath());

            async Task<Dictionary<string, ChangeDetectionResultType>> Run(params Item[] items)
            {
                using (IChangeDetector detector = new SqliteChangeDetector(options))
                {
                    var results = detector.DetectChanges(items).ToList();
                    results.AddRange(detector.InferDeletedObjectsFromChangeDetectedObjects());
                    // This interface accepts all results of the run in one call, with no list of
                    // results and no separate commit.
                    await detector.AcceptChangeDetectionResultsAsync();
                    return results.ToDictionary(result => result.UniqueValue, result => result.Type);
                }
            }

            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Created, ["2"] = Created, ["3"] = Created },
                await Run(new Item("1", "one"), new Item("2", "two"), new Item("3", "three")));

            // Item "3" is missing, so it is Deleted, and the third run confirms that its record
            // was removed.
            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Updated, ["3"] = Deleted },
                await Run(new Item("1", "one"), new Item("2", "TWO")));

            Assert.Equal(new Dictionary<string, ChangeDetectionResultType> { ["1"] = Unchanged, ["2"] = Unchanged },
                await Run(new Item("1", "one"), new Item("2", "TWO")));
        }

        [Fact]
        public void CacheFilter_YieldsUpsertsForNewOrChangedTokensOnly()
        {
            var location = Path.Combine(Path.GetTempPath(), "ChangeAndDeletionTooling.Tests-" + Guid.NewGuid());
            // The cache filter places its files under this directory, as the file check below
            // shows.
            Environment.SetEnvironmentVariable("SqliteDbLocation", location);

            try
            {
                // The key columns are id and region, so objects with the same id in different
                // regions are tracked separately.
                var filter = new CacheFilter("cache", "items", new[] { "id", "region" }, "Item");
                Assert.True(File.Exists(Path.Combine(location, "cache", "items.sqlite")));

                string[] Upserts(params string[] json)
                {
                    // ToArray enumerates the filtered sequence right away, and each upsert is
                    // serialized to compact JSON for an exact string comparison.
                    return filter.FilterOutUnchanged(json.Select(JToken.Parse)).Select(upsert => JToken.FromObject(upsert).ToString(Formatting.None)).ToArray();
                }

                string Upsert(string json)
                {
                    // This builds the expected serialized upsert, with the original object
                    // embedded unchanged.
                    return "{\"type\":\"upsert\",\"obj\":" + json + "}";
                }

                var one = "{\"id\":1,\"region\":\"eu\",\"name\":\"one\"}";
                var two = "{\"id\":2,\"region\":\"eu\",\"name\":\"two\"}";
                var twoChanged = "{\"id\":2,\"region\":\"eu\",\"name\":\"TWO\"}";
                var twoElsewhere = "{\"id\":2,\"region\":\"us\",\"name\":\"two\"}";

                Assert.Equal(new[] { Upsert(one), Upsert(two) }, Upserts(one, two));
                // The object "one" is unchanged and left out; "twoChanged" has a new name, and
                // "twoElsewhere" has a new key because its region differs.
                Assert.Equal(new[] { Upsert(twoChanged), Upsert(twoElsewhere) }, Upserts(one, twoChanged, twoElsewhere));
                // Repeating the same input gives no upserts, because the previous call recorded
                // the hashes while it yielded, without any separate commit step.
                Assert.Empty(Upserts(one, twoChanged, twoElsewhere));

                filter.DeleteHash(new[] { JToken.Parse(one) });
                // Only the deleted hash is forgotten, so "one" is yielded again while "twoChanged"
                // stays filtered out.
                Assert.Equal(new[] { Upsert(one) }, Upserts(one, twoChanged));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SqliteDbLocation", null);
            }
        }

        [Fact]
        public void DbAccessor_FindsAndRepairsAnInconsistentIndex()
        {
            var databaseFilePath = NewDatabaseFilePath();
            var accessor = new SqliteDbAccessor(new SqliteDatabaseOptions(databaseFilePath));

            using (var conn = OpenConnection(databaseFilePath))
            {
                conn.Execute("CREATE TABLE Items (A int, B int); CREATE INDEX ItemsA ON Items(A); INSERT INTO Items VALUES (1, 2), (3, 4);");
            }

            // A healthy database gives the single integrity check row "ok".
            Assert.Equal(new[] { "ok" }, accessor.GetIntegrityCheckResults());
            Assert.True(accessor.DoesIntegrityCheckPass());

            using (var conn = OpenConnection(databaseFilePath))
            {
                // writable_schema lets sqlite_master be edited directly. The index is redefined on
                // column B, but its stored entries still hold column A's values (1 and 3), so rows
                // appear to be missing from the index.
                conn.Execute("PRAGMA writable_schema=ON; UPDATE sqlite_master SET sql = 'CREATE INDEX ItemsA ON Items(B)' WHERE name = 'ItemsA';");
            }

            Assert.Contains(accessor.GetIntegrityCheckResults(), result => result.Contains("missing from index ItemsA"));
            Assert.False(accessor.DoesIntegrityCheckPass());

            // After the repair attempt, the same check must pass again.
            accessor.AttemptCorruptionFix();
            Assert.True(accessor.DoesIntegrityCheckPass());
        }

        [Fact]
        public void HashCalculator_CombinesSimplePropertiesLessThoseExcluded()
        {
            int Hash(Item item, params string[] propertiesToExclude)
            {
                return BasicObjectHashCalculator.CalculateHashFromProperties(item, propertiesToExclude);
            }

            // The reference hash of Id "1", Name "one".
            var hash = Hash(new Item("1", "one") { Tags = new List<string> { "a" } });

            // Only the Tags list differs, and the hash stays the same, so the list does not
            // contribute to it.
            Assert.Equal(hash, Hash(new Item("1", "one") { Tags = new List<string> { "b" } }));
            Assert.NotEqual(hash, Hash(new Item("1", "ONE")));
            Assert.NotEqual(hash, Hash(new Item("2", "one")));
            // With Name excluded, "one" and "ONE" give the same hash.
            Assert.Equal(Hash(new Item("1", "one"), "Name"), Hash(new Item("1", "ONE"), "Name"));
            // A null object hashes to 0 instead of throwing.
            Assert.Equal(0, Hash(null));
        }
    }
}
