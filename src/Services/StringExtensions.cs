namespace MboxToPDF.Services
{
    public static class StringExtensions
    {
        /// <summary>Cuts the text to at most maxLength characters; shorter text is returned as is.</summary>
        public static string TrimLength(this string s, int maxLength)
            => s == null || s.Length <= maxLength ? s : s.Substring(0, maxLength);
    }
}
