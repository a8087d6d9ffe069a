using System;
using System.ComponentModel;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Represents a result of calculating the hash for
    /// an object. Contains a link to the original object
    /// and the unique value that was found. Also provides
    /// the type of change, how the original should be acted upon
    /// in the ingress/transformation process.
    /// 
    /// <see cref="object"/> can be null. This is that case
    /// when something was deleted and all we have is the unique value
    /// </summary>
    public class ChangeDetectionResult
    {
        /// <summary>
        /// Instantiates class
        /// </summary>
        public ChangeDetectionResult(object obj, string uniqueValue, ChangeDetectionResultType type)
        {
            // A unique value is required even for Deleted results, because it is the only data
            // they carry.
            if (string.IsNullOrWhiteSpace(uniqueValue))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(uniqueValue));
            
            // Rejects undefined numeric casts such as (ChangeDetectionResultType)99.
            if (!Enum.IsDefined(typeof(ChangeDetectionResultType), type))
                throw new InvalidEnumArgumentException(nameof(type), (int) type, typeof(ChangeDetectionResultType));

            // Object may be null; callers rely on this for Deleted results.
            Object = obj;
            UniqueValue = uniqueValue;
            Type = type;
        }

        /// <summary>
        /// Object. Can be null when <see cref="Type"/> is Deleted
        /// </summary>
        public object Object { get; }

        /// <summary>
        /// Unique value extracted from the object via the <see cref="SqliteChangeDetectorOptions.UniqueValueResolver"/>
        /// that's passed in as an option
        /// </summary>
        public string UniqueValue { get; }

        /// <summary>
        /// Flag used to determine the type of result
        /// </summary>
        public ChangeDetectionResultType Type { get; }
    }
}
