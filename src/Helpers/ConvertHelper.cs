/*
 * Turns text into a lowercase, hyphen-separated slug. It decomposes the text, keeps letters,
 * digits and currency signs, maps spaces, punctuation and symbols to hyphens, and drops everything
 * else. Hyphen runs are then collapsed and trimmed. For example, "Hello, World!" becomes
 * "hello--world-", then "hello-world-", then "hello-world". Empty input returns empty, and a null
 * address throws on Normalize.
 */
using System;
using System.Linq;
using System.Text;

namespace BLL.Helpers
{
    public class ConvertHelper
    {
        public string ConvertToFriendlyUrl(string address)
        {
            // Compatibility decomposition splits accented letters into a base letter plus
            // combining marks. The marks fall to the default case and are dropped, so "é" ends up
            // as "e".
            var normalized = address.Normalize(NormalizationForm.FormKD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                switch (category)
                {
                    case System.Globalization.UnicodeCategory.OtherNotAssigned:
                        break;
                    // Invariant lowering keeps the result independent of the current culture.
                    case System.Globalization.UnicodeCategory.UppercaseLetter:
                    case System.Globalization.UnicodeCategory.TitlecaseLetter:
                        sb.Append(char.ToLowerInvariant(c));
                        break;
                    // OtherLetter keeps scripts without case, and already-lowercase letters pass
                    // unchanged, including the dotless "ı" that is handled after the loop.
                    case System.Globalization.UnicodeCategory.LowercaseLetter:
                    case System.Globalization.UnicodeCategory.OtherLetter:
                    case System.Globalization.UnicodeCategory.DecimalDigitNumber:
                    case System.Globalization.UnicodeCategory.LetterNumber:
                    case System.Globalization.UnicodeCategory.OtherNumber:
                    case System.Globalization.UnicodeCategory.CurrencySymbol:
                        sb.Append(c);
                        break;
                    // Each separator becomes exactly one hyphen, so ", " yields "--" until the
                    // collapse loop below.
                    case System.Globalization.UnicodeCategory.SpaceSeparator:
                    case System.Globalization.UnicodeCategory.DashPunctuation:
                    case System.Globalization.UnicodeCategory.OtherPunctuation:
                    case System.Globalization.UnicodeCategory.MathSymbol:
                    case System.Globalization.UnicodeCategory.ModifierSymbol:
                    case System.Globalization.UnicodeCategory.OtherSymbol:
                        sb.Append('-');
                        break;

                    // Connector punctuation such as "_", brackets, marks and control characters
                    // fall here and vanish, so "a(b)" becomes "ab".
                    default:
                        break;
                }
            }
            string text = sb.ToString();
            // Repeats until no pair remains, so "a---b" becomes "a--b" and then "a-b".
            while (text.Contains("--"))
                text = text.Replace("--", "-");

            while (text.EndsWith("-"))
                text = text.Substring(0, text.Length - 1);

            while (text.StartsWith("-"))
                text = text.Substring(1, text.Length - 1);

            // The dotless "ı" has no decomposition, so it is mapped to "i" after the slug is
            // built.
            text = text.Replace("ı", "i");

            return text;
        }
    }
}
