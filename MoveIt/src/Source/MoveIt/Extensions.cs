/*
 * Small extension helpers for converting sex codes, DBNull values, enums and exception chains.
 */
using System;

namespace DorveTia.SyncSide
{
    public static class Extensions
    {
        /// <summary>
        /// Matching ignores case, and any other value comes back unchanged: "M" gives Male, while
        /// "X" stays "X". A null sex throws NullReferenceException from ToLower.
        /// </summary>
        public static string ConvertSLSexToGender(this string sex)
        {
            switch (sex.ToLower())
            {
                case "gaweca":
                    return "Male";
                case "weca":
                    return "Female";
                //Not in the regular table.
                case "f":
                    return "Female";
                case "m":
                    return "Male";
                case "u":
                    return "Unknown";
                case "":
                    return "";
                default:
                    return sex;
            }
        }

        public static object DbNullToNull(this object obj)
        {
            switch (obj)
            {
                case DBNull dbNull:
                    return null;
            }
            return obj;
        }

        public static string ToStringFromObject(this object obj)
        {
            if (obj == null)
                return "";

            var s = obj.ToString().Trim();

            // Treats the text "[]", after trimming, as empty.
            if (s == "[]") return "";

            return s;
        }

        public static Object NullToDbNull(this object obj)
        {
            return obj == null ? DBNull.Value : obj;
        }

        public static bool IsDbNull(this object obj)
        {
            return obj is DBNull;
        }

        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default) where T : struct
        {
            return obj ?? defaultValue;
        }

        public static string EnumToString(this Enum obj)
        {
            // Enum.GetName returns null for a value with no defined name, such as a combination of
            // flags.
            return Enum.GetName(obj.GetType(), obj);
        }

        /// <summary>
        /// Follows InnerException down to the deepest one, and returns ex itself when it has none.
        /// </summary>
        public static Exception GetInnerException(this Exception ex)
        {
            Exception inner = ex;
            while (inner.InnerException != null)
                inner = inner.InnerException;

            return inner;
        }
    }
}
