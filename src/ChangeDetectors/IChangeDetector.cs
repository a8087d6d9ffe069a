using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Obsolete only raises a compile warning, so existing implementers still build. Unlike
    /// IObjectChangeDetector, accepting results here is a single parameterless call. It cannot mark
    /// individual results as accepted before the state update.
    /// </summary>
    [System.Obsolete("Use IObjectChangeDetector instead")]
    public interface IChangeDetector : System.IDisposable
    {
        /// <summary>
        /// Returns a collection of ChangeDetectionResult objects which represent changes between the input objects and the objects from the input objects that this detector has tracked previously.
        /// </summary>
        /// <param name="inputObjects">Objects which may have been changed from previous submissions to DetectChanges.</param>
        IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects);

        /// <summary>
        /// Returns a collection of ChangeDetectionResult objects where the ChangeDetectionResultType is ChangeDetectionResultType.Deleted. These objects were previously provided to DetectChanges, but have not been provided since the last time AcceptChangeDetectionResultsAsync was called.
        /// </summary>
        IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects();

        /// <summary>
        /// Inform this detector that the supplied change detections have occurred, and state should be updated to reflect these changes on future calls to DetectChanges.
        /// </summary>
        Task AcceptChangeDetectionResultsAsync();
    }
}
