/*
 * Labels an object's outcome for one change detection run.
 */
namespace ChangeAndDeletionTooling
{
    public enum ChangeDetectionResultType
    {
        Unchanged,
        Created,
        Updated,
        Deleted
    }
}
