namespace LordeNo
{
    public static class StringExtensions
    {
        /// <summary>Return n chars from start (Left(4) -&gt; first 4 chars).</summary>
        public static string Left(this string s, int n)
        {
            // When n is at or beyond the length, s itself is returned; a negative n throws from
            // Substring.
            if (n >= s.Length) return s;
            return s.Substring(0, n);
        }
        /// <summary>Return last n chars (Right(4) -&gt; last 4).</summary>
        public static string Right(this string s, int n)
        {
            if (n >= s.Length) return s;
            return s.Substring(s.Length - n);
        }
    }
}
