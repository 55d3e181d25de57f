/*
 * Checks the string and builder helpers with fixed inputs and no database: friendly URL
 * conversion, star-wildcard matching, reading dollar-prefixed parameters from a collection,
 * spotting parametric text, and trimming the end of a StringBuilder.
 */
using System.Collections.Specialized;
using System.Text;
using BLL.DataSourceManager;
using BLL.Helpers;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        /// <summary>
        /// The cases show Turkish letters folded to plain ASCII, outer spaces dropped, each run of
        /// separators reduced to one hyphen with none at either end, and text of punctuation alone
        /// giving an empty result.
        /// </summary>
        [Theory]
        [InlineData("Hello, World!", "hello-world")]
        [InlineData("  Çalışma Günü  ", "calisma-gunu")]
        [InlineData("--a---b--", "a-b")]
        [InlineData("!!!", "")]
        public void ConvertToFriendlyUrl_lowers_strips_marks_and_collapses_separators(string input, string expected)
        {
            Assert.Equal(expected, new ConvertHelper().ConvertToFriendlyUrl(input));
        }

        [Fact]
        public void Like_matches_whole_value_with_star_wildcards_ignoring_case()
        {
            Assert.True("Haber Listesi".Like("haber*"));
            Assert.True("Haber Listesi".Like("*LISTE*"));
            Assert.False("Eski Haber".Like("haber*"));
            // A null value still matches a lone star, so null is treated as matchable text.
            Assert.True(((string)null).Like("*"));
            // Parentheses and the plus sign are taken literally and are not read as pattern
            // syntax.
            Assert.True("C++ (Yeni)".Like("c++ (yeni)"));
            // A dot in the pattern is literal as well, so it does not match the "x".
            Assert.False("Sürüm 1x0".Like("sürüm 1.0"));
        }

        [Fact]
        public void ToValue_reads_dollar_parameters_and_treats_null_text_as_null()
        {
            // The text "NULL" stands for a null value, as the assertion on "$empty" shows.
            var parameters = new NameValueCollection { { "id", "42" }, { "empty", "NULL" } };

            Assert.Equal("42", "$id".ToValue(parameters));
            Assert.Equal("plain", "plain".ToValue(parameters));
            Assert.Null("$empty".ToValue(parameters));
            Assert.Null("$missing".ToValue(parameters));
            Assert.Null(((object)null).ToValue(parameters));
            Assert.Null("".ToValue(parameters));
        }

        [Fact]
        public void IsParmetric_is_true_only_for_text_with_a_dollar()
        {
            Assert.True("$id".IsParmetric(null));
            Assert.False("id".IsParmetric(null));
            Assert.False(" ".IsParmetric(null));
            // A boxed number is not text, so it is never parametric.
            Assert.False(((object)5).IsParmetric(null));
        }

        [Fact]
        public void TrimLast_removes_the_last_characters_and_leaves_an_empty_builder()
        {
            Assert.Equal("a, b", new StringBuilder("a, b, ").TrimLast(2).ToString());
            // Trimming more characters than an empty builder holds gives an empty builder rather
            // than an exception.
            Assert.Equal("", new StringBuilder().TrimLast(2).ToString());
        }
    }
}
