using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using MCMS.Common.Models.DbModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The database the tests share: created once from the layer's Schema.sql on the SQL Server
    /// stand-in that run.sh starts. Also plays the host's part of a web request.
    /// </summary>
    public static class Db
    {
        public static readonly Guid Admin = new Guid("0006c828-b2b4-44f3-a23a-9595c9fc557d");
        public static readonly Guid AdminRole = new Guid("e188b1ed-19a6-4747-804d-498eb2fa43b2");
        public static readonly Guid Turkish = new Guid("543c6cec-2c20-4215-a415-17e5229e18f9");
        public static readonly Guid English = new Guid("5898bfe4-9c2a-4201-b7dc-57c0108ca8d3");

        private static readonly Lazy<bool> Created = new Lazy<bool>(() =>
        {
            string schema;
            using (var stream = typeof(MCMSContext).Assembly.GetManifestResourceStream("BLL.MCMS.DAL.Schema.sql"))
            using (var reader = new StreamReader(stream))
                schema = reader.ReadToEnd();
            foreach (var batch in Regex.Split(schema, @"^GO\s*$", RegexOptions.Multiline))
                Sql(batch);
            return true;
        });

        /// <summary>
        /// Runs SQL on the test database with the values as @p0, @p1...; the rows it reads.
        /// </summary>
        public static DataTable Sql(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["MCMSContext"].ConnectionString))
            using (var adapter = new SqlDataAdapter(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                    adapter.SelectCommand.Parameters.AddWithValue("p" + i, values[i]);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Makes sure the database exists and sets HttpContext.Current as ASP.NET does for a request.
        /// Outside a web application Mono then reads the configuration from a web.config that is not
        /// there, so the test assembly's own configuration is put back.
        /// </summary>
        public static void Ready()
        {
            var created = Created.Value;
            var configuration = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var testConfiguration = configuration.GetValue(null);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            configuration.SetValue(null, testConfiguration);
        }

        /// <summary>
        /// A name no other test uses.
        /// </summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
