using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ChangeAndDeletionTooling
{
    /// <summary>
    /// Utility for (kind of) calculating a hash code for an object. This combines the hash codes of the object's properties of a supported simple type
    /// </summary>
    public static class BasicObjectHashCalculator
    {
        /// <summary>
        /// Is simple type.
        /// </summary>
        /// <param name="type">
        /// The type <see cref="Type"/>:
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>:
        /// </returns>
        private static bool IsSimpleType(Type type)
        {
            // Value types, primitives, the listed types and anything whose TypeCode is not Object
            // count as simple. Nested objects and collections are left out of the hash entirely.
            return type.IsValueType || type.IsPrimitive ||
                   new[] { typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[]) }.Contains(type) ||
                   Convert.GetTypeCode(type) != TypeCode.Object;
        }

        /// <summary>
        /// Calculate a hash from the object's properties. This combines the hash codes of all simple type properties into the hash code for the entire object
        /// </summary>
        /// <param name="obj">
        /// The obj <see cref="object"/>:
        /// </param>
        /// <param name="propertiesToExclude">
        /// The <see cref="IEnumerable{string}"/> of properties to exclude in the hash calculation
        /// </param>
        public static int CalculateHashFromProperties(object obj, string[] propertiesToExclude = null)
        {
            return CalculateHashFromPropertiesInternal(obj, new List<int>(), propertiesToExclude);
        }

        private static int CalculateHashFromPropertiesInternal(object obj, IList<int> analyzedReferenceHashes, string[] propertiesToExclude)
        {
            if (obj == null)
            {
                return 0;
            }

            // GetProperties() without flags returns only public instance properties, so private
            // state and fields never affect the hash.
            var properties = obj.GetType().GetProperties().Where(p => IsSimpleType(p.PropertyType));

            if (propertiesToExclude?.Any() == true)
            {
                properties = properties.Where(p => !propertiesToExclude.Contains(p.Name));
            }

            // Materialised once so the property list is not rebuilt for each later pass.
            var props = properties as PropertyInfo[] ?? properties.ToArray();

            // An object with no qualifying properties hashes to 0, the same as a null object.
            if (!props.Any())
            {
                return 0;
            }

            var property = props.First();

            var first = property.GetValue(obj);
            // A null property value contributes 0.
            var hashCode = first != null ? first.GetHashCode() : 0;

            // Except drops the first property because it already seeded the hash.
            foreach (var propertyInfo in props.Except(new [] { property }))
            {
                var value = propertyInfo.GetValue(obj);
                // Multiply by 397, then XOR, so order matters. For example, with hashes 1 then 2,
                // the result is (1 * 397) ^ 2 = 399. In the default unchecked context the product
                // wraps on overflow.
                hashCode = (hashCode * 397) ^ (value != null ? value.GetHashCode() : 0);
            }

            return hashCode;
        }
    }
}
