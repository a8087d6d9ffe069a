/*
 * Runs three batches of products through the change detector against one temporary database file,
 * which is deleted at the end. Each run uses a new detector on the same options. The detector
 * finds changes, infers deletions, marks both as accepted and commits them, so the next run
 * compares against what the previous run stored. The batches change A1's price, keep B2, drop C3
 * and add D4, and the third batch then drops B2, so the output shows every result type the
 * detector reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ChangeAndDeletionTooling;

namespace Example
{
    /// <summary>
    /// Three runs of <see cref="SqliteObjectChangeDetector"/> over a small list of products on a new database file
    /// </summary>
    public static class Program
    {
        private class Product
        {
            public string Sku { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
        }

        public static async Task Main()
        {
            // A GUID in the file name gives each execution its own empty database, so the first
            // run sees every product as new.
            var databaseFilePath = Path.Combine(Path.GetTempPath(), "ChangeAndDeletionTooling-example-" + Guid.NewGuid() + ".sqlite");
            // The unique value comes from casting to Product and reading Sku, so every object
            // passed to the detector must be a Product with a distinct Sku.
            var options = new SqliteChangeDetectorOptions(databaseFilePath, "Product",
                obj => BasicObjectHashCalculator.CalculateHashFromProperties(obj),
                obj => ((Product)obj).Sku);

            var runs = new[]
            {
                new[] { new Product { Sku = "A1", Name = "Apple", Price = 1.00m }, new Product { Sku = "B2", Name = "Banana", Price = 0.50m }, new Product { Sku = "C3", Name = "Cherry", Price = 3.00m } },
                new[] { new Product { Sku = "A1", Name = "Apple", Price = 1.20m }, new Product { Sku = "B2", Name = "Banana", Price = 0.50m }, new Product { Sku = "D4", Name = "Date", Price = 4.00m } },
                new[] { new Product { Sku = "A1", Name = "Apple", Price = 1.20m }, new Product { Sku = "D4", Name = "Date", Price = 4.00m } }
            };

            Console.WriteLine("Database: " + databaseFilePath);

            for (var run = 0; run < runs.Length; run++)
            {
                Console.WriteLine($"Run {run + 1}:");

                // Each run gets a new detector that is disposed at the end of the run, so only
                // what was committed to the file carries over to the next run.
                using (var detector = new SqliteObjectChangeDetector(options))
                {
                    var changes = detector.DetectChanges(runs[run]).ToList();
                    // Deletions are inferred after DetectChanges because they are the stored items
                    // that this run did not pass in.
                    var deletions = detector.InferDeletedObjectsFromChangeDetectedObjects().ToList();

                    foreach (var result in changes.Concat(deletions))
                    {
                        Console.WriteLine($"  {result.UniqueValue}: {result.Type}");
                    }

                    // Both lists must be accepted before the commit, because results that are
                    // detected but not accepted or committed leave the stored state unchanged.
                    await detector.MarkChangeDetectedResultAsAcceptedAsync(changes);
                    await detector.MarkChangeDetectedResultAsAcceptedAsync(deletions);
                    await detector.CommitAsync();
                }
            }

            // The file is deleted only after the last detector has been disposed by its using
            // block.
            File.Delete(databaseFilePath);
        }
    }
}
