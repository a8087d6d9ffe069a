using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Per the member docs, a cycle runs in this order: DetectChanges, then
    /// InferDeletedObjectsFromChangeDetectedObjects, then MarkChangeDetectedResultAsAcceptedAsync
    /// for the processed results, then CommitAsync. Deletions are judged against inputs supplied
    /// since the last CommitAsync, so infer deletions before committing.
    /// </summary>
    public interface IObjectChangeDetector : System.IDisposable
    {
        /// <summary>
        /// Returns a collection of ChangeDetectionResult objects which represent changes between the input objects and the objects from the input objects that this detector has tracked previously.
        /// </summary>
        /// <param name="inputObjects">Objects which may have been changed from previous submissions to DetectChanges.</param>
        IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects);

        /// <summary>
        /// Returns a collection of ChangeDetectionResult objects where the ChangeDetectionResultType is ChangeDetectionResultType.Deleted. These objects were previously provided to DetectChanges, but have not been provided since the last time CommitAsync was called.
        /// </summary>
        IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects();

        /// <summary>
        /// To be called after processing the changes, records the changes in the underlying store which may be used on subsequent calls to DetectChanges to determine if an object has changed since it was last processed.
        /// </summary>
        Task MarkChangeDetectedResultAsAcceptedAsync(IEnumerable<ChangeDetectionResult> changeDetectionResults);

        /// <summary>
        /// Marks the overall change detection process as 'complete', which is defined by being ready to accept new incoming calls to DetectChanges.
        /// </summary>
        Task CommitAsync();
    }
}
