using System;
using System.Text.RegularExpressions;

namespace BLL.Helpers
{
    public static class LinqHelper
    {
        public static bool Like(this string value, string term)
        {
            // Only "*" acts as a wildcard; every other character in term is matched as it is, and
            // the whole value must match because of the anchors.
            var wildcard = new Regex(string.Format("^{0}$", Regex.Escape(term).Replace(@"\*", ".*")), RegexOptions.IgnoreCase);
            // A null value is matched as an empty string, so a term of "*" still matches it.
            return wildcard.IsMatch(value ?? string.Empty);
        }

    }
}
