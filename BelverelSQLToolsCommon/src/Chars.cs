namespace Belverel.SQLTools.Common
{
    /// <summary>
    /// The characters that the template compiler escapes, as strings for generated code.
    /// </summary>
    public static class Chars
    {
        public const string Cr = "\r";
        public const string Lf = "\n";
        public const string Tab = "\t";
        public const string Quote = "\"";
    }
}
