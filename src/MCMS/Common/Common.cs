using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;

namespace MCMS.Common
{
    /// <summary>
    /// The site's settings, read from appSettings: IsPreview, GuestUserId, DefaultSiteLanguageId.
    /// </summary>
    public class SettingContext
    {
        private static readonly Lazy<SettingContext> Instance = new Lazy<SettingContext>(() => new SettingContext
        {
            IsPreview = string.Equals(ConfigurationManager.AppSettings["IsPreview"], "true", StringComparison.OrdinalIgnoreCase),
            GuestUserId = ParseGuid(ConfigurationManager.AppSettings["GuestUserId"]),
            DefaultSiteLanguageId = ParseGuid(ConfigurationManager.AppSettings["DefaultSiteLanguageId"])
        });

        public static SettingContext Current
        {
            get { return Instance.Value; }
        }

        /// <summary>
        /// A preview site reads the History tables; a running site reads the live tables.
        /// </summary>
        public bool IsPreview { get; set; }
        public Guid GuestUserId { get; set; }
        public Guid DefaultSiteLanguageId { get; set; }

        private static Guid ParseGuid(string value)
        {
            Guid result;
            return Guid.TryParse(value, out result) ? result : Guid.Empty;
        }
    }

    /// <summary>
    /// A statement to run: SQL text or a stored procedure's name, with its parameters.
    /// </summary>
    public class SqlParam
    {
        public SqlParam()
        {
            NameValues = new List<NameValue>();
            CommandType = CommandType.Text;
        }

        public string SqlString { get; set; }
        public CommandType CommandType { get; set; }
        public List<NameValue> NameValues { get; set; }
        /// <summary>
        /// The statement reads a list whose values hold {{slug}} placeholders.
        /// </summary>
        public bool IsContainVariableList { get; set; }
    }

    public class NameValue
    {
        public NameValue(string name, string value)
        {
            Name = name;
            Value = value;
            ParameterDirection = ParameterDirection.Input;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public ParameterDirection ParameterDirection { get; set; }
    }
}
