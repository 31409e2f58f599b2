// Stand-in for the program's hidden string table (StringTables.StringTable). The strings are not
// decoded: each called member returns an empty string.
namespace StringTables
{
    public static class StringTable
    {
        public static string GetCachedString110() { return string.Empty; }
        public static string GetCachedString129() { return string.Empty; }
        public static string GetCachedString142() { return string.Empty; }
        public static string GetCachedString195() { return string.Empty; }
        public static string GetCachedString196() { return string.Empty; }
    }
}
