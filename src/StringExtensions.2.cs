using System;
using System.Linq;
using System.Windows.Forms;

namespace LordeNo
{
    public static class StringExtensions
    {
        //
        // Summary:
        //     Method return left indexes of chars from string
        //
        // Parameters:
        //   s:
        //   n: number of chars
        //
        // Returns:
        //     Part of string
        public static string Left(this string s, Int32 n)
        {
            // A count at or above the length returns the whole string. A negative count makes
            // Substring throw.
            if (n >= s.Length)
            {
                return s;
            }
            return s.Substring(0, n);
        }

        //
        // Summary:
        //     Method return right indexes of chars from string
        //
        // Parameters:
        //     the string
        //
        // Returns:
        //     Part of string
        public static string Right(this string s, Int32 n)
        {
            // Same rule as Left: counts past the length return the whole string.
            if (n >= s.Length)
            {
                return s;
            }
            return s.Substring(s.Length - n);
        }
    }
}
