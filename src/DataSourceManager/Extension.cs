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
            if (objValue.IsParmetric(inParameters))
                realValue = inParameters[objValue.Replace("$", "")];

            if (realValue == null)
                return null;

            if (realValue.ToLower() == "null")
                return null;

            return realValue;
        }

        public static StringBuilder TrimLast(this StringBuilder builder, int lenght)
        {
            if (builder.Length == 0)
                return builder;

            builder = builder.Remove(builder.Length - lenght, lenght);

            return builder;
        }
    }
}
