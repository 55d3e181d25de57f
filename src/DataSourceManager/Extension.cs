/*
 * Resolves values that may be placeholders: a string containing "$" is looked up, with every "$"
 * removed, as a key in a NameValueCollection, and the text "null" in any letter case becomes a
 * real null. ToColumnName uses ToValue and then bracket-quotes resolved names. TrimLast drops
 * trailing characters from a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MCMS.Common.Extension;
using System.Collections.Specialized;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using System.Data.Entity;
using DbExtensions;

namespace BLL.DataSourceManager
{
    public static class Extension
    {
        public static bool IsParmetric(this object obj, NameValueCollection inParameters)
        {
            string objValue = obj as string;
            // Non-string and blank values are literals; one "$" anywhere makes the string a
            // placeholder.
            if (string.IsNullOrWhiteSpace(objValue))
                return false;

            return objValue.Contains("$");
        }

        /// <summary>
        /// İçeriği NameValue listesinden gelen parametrelere göre reform eder
        /// </summary>
        public static string ToValue(this object obj, NameValueCollection inParameters)
        {
            if (obj.IsNull())
                return null;

            string objValue = obj.ToString();
            string realValue = objValue;
            // Example: "$userId" reads inParameters["userId"], and a missing key yields null.
            if (objValue.IsParmetric(inParameters))
                realValue = inParameters[objValue.Replace("$", "")];

            if (realValue == null)
                return null;

            if (realValue.ToLower() == "null")
                return null;

            return realValue;
        }

        /// <summary>
        /// Kolon adını NameValue listesinden gelen parametreye göre üretir; dışarıdan gelen ad her parçası köşeli parantez içinde yazılır
        /// </summary>
        public static string ToColumnName(this string column, NameValueCollection inParameters)
        {
            string realValue = column.ToValue(inParameters);
            if (realValue == null || !column.IsParmetric(inParameters))
                return realValue;

            // Outer brackets are trimmed and inner "]" doubled, so "dbo.a]b" becomes
            // "[dbo].[a]]b]"; literal columns return above unquoted.
            return string.Join(".", realValue.Split('.').Select(i => "[" + i.Trim('[', ']').Replace("]", "]]") + "]"));
        }

        public static StringBuilder TrimLast(this StringBuilder builder, int lenght)
        {
            if (builder.Length == 0)
                return builder;

            // lenght must not exceed Length, otherwise Remove throws.
            builder = builder.Remove(builder.Length - lenght, lenght);

            return builder;
        }
    }
}
