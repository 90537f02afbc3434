using System;

namespace DuplicateDetection.Plugins.Helpers
{
    public static class LikeEscaping
    {
        public static string ForLike(string value)
        {
            // Escape characters that have meaning in a SQL LIKE pattern, so a literal value (an email,
            // a phone number, a name) matches itself rather than acting as a pattern. '[' is escaped
            // first so the brackets introduced for the later escapes are not themselves escaped.
            if (string.IsNullOrEmpty(value))
                return value;
            // Example: "50%_off" becomes "50[%][_]off". Null and empty are returned unchanged.
            return value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
    }
}
