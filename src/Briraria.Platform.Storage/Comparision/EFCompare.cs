using System;

namespace Briraria.Platform.Storage.Comparision
{
    public static class EFCompare
    {
        public static readonly Type[] SupportedTypes = new Type[] { typeof(string), typeof(Guid), typeof(Guid?) };
        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool GreaterThan(this string a, string b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool GreaterThanOrEqual(this string a, string b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool LessThan(this string a, string b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool LessThanOrEqual(this string a, string b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool GreaterThan(this Guid? a, Guid? b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool GreaterThanOrEqual(this Guid? a, Guid? b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool LessThan(this Guid? a, Guid? b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }

        /// <summary>
        /// LINQ method that acts as a marker for the expression visitor
        /// </summary>
        public static bool LessThanOrEqual(this Guid? a, Guid? b)
        {
            throw new InvalidOperationException("This method is for use with Entity Framework Core only and has no in-memory implementation.");
        }
    }
}
