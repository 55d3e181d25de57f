/*
 * Builds the database from the schema script embedded in the BLL assembly, then logs on and drives
 * ListManager from start to finish. Values flow forward: the admin's Id stamps every created
 * record, and the first role feeds both the workflow stage and the permission. list.Id keys every
 * later list call, while the "tr" language id and the added item's ContentId scope the two reads.
 * The steps must run in this order, since each call uses ids made by the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using BLL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace Example
{
    /// <summary>
    /// Plays the host application's part against a fresh database: creates the schema, logs on as the
    /// administrator, creates a list with a column, a one-step workflow and a permission, adds and
    /// approves an item, then reads the list's grid and the item back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (var stream = typeof(MCMSContext).Assembly.GetManifestResourceStream("BLL.MCMS.DAL.Schema.sql"))
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["MCMSContext"].ConnectionString))
            {
                connection.Open();
                // With Multiline, ^ and $ match at each line, so only a line holding nothing but
                // GO and trailing whitespace splits the script into batches, each run as its own
                // command.
                foreach (var batch in Regex.Split(new StreamReader(stream).ReadToEnd(), @"^GO\s*$", RegexOptions.Multiline))
                    new SqlCommand(batch, connection).ExecuteNonQuery();
            }
            // The MD5 hex hash of the password is passed, not the plain text.
            var account = UserManager.LogOn("admin", FormsAuthentication.HashPasswordForStoringInConfigFile("admin", "md5"));
            var admin = account.User;

            // ASP.NET sets a request's context; a console host sets one itself. Outside a web
            // application Mono then reads the configuration from a web.config that is not there, so
            // the program's own configuration is put back.
            var configuration = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var programConfiguration = configuration.GetValue(null);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            configuration.SetValue(null, programConfiguration);
            // First throws if the account has no role-site rows. This role becomes the approver of
            // the single workflow stage and gets read, change and delete rights on the list.
            var role = account.UserRoleSites.First().RoleId;
            Console.WriteLine("Account: {0} ({1}), {2} role(s), logged on: {3}", admin.Title, admin.Id, account.UserRoleSites.Count, account.Status);

            var list = ListManager.InsertList(new ListViewModel { Title = "Haberler", TableName = "News", Type = 1, IsActive = true, CreatedBy = admin.Id, UpdatedBy = admin.Id, CreateDate = DateTime.Now });
            Console.WriteLine("List: {0} [{1}] (Id {2})", list.Title, list.TableName, list.Id);

            // Defines the Summary column that the item values submitted below fill in.
            ListManager.UpdateListColumns(new List<ListColumnViewModel>
            {
                new ListColumnViewModel { ListId = list.Id, FieldName = "Summary", Title = "Özet", Type = 8, SortOrder = 6, IsGrid = true, IsMultiLanguage = true, CreatedBy = admin.Id, UpdatedBy = admin.Id, CreateDate = DateTime.Now, UpdateDate = DateTime.Now }
            });
            Console.WriteLine("Columns: {0}", string.Join(", ", ListManager.GetListColumnsByListId(list.Id).OrderBy(c => c.SortOrder).Select(c => c.FieldName)));

            // Order 1 is the only stage, so ApproveListItem finds no stage with a greater Order
            // and an approval here takes its last-stage branch.
            ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Onay", RoleId = role, Order = 1 });
            ListManager.InsertListPermission(new ListPermissionViewModel { ListId = list.Id, RoleId = role, AllowRead = true, AllowChange = true, AllowDelete = true });

            var language = SiteManager.GetSiteLanguagesBySlug("tr").ContentId;
            var added = ListManager.AddAndApproveListItem("News", null, language,
                new NameValueCollection { { "Title", "İlk Haber" }, { "Summary", "Örnek bir haber." } }, admin.Id, null);
            Console.WriteLine("Add and approve: {0}{1}", added.ResultType, string.Concat(added.Alerts.Select(a => "; " + a.Message)));

            var grid = ListManager.GetListItemsByListIdFieldNames(list.Id, new Dictionary<string, object>(), "", 0, 10, 1, language);
            foreach (DataRow row in grid.Rows)
                Console.WriteLine("Grid row: {0}", string.Join(", ", grid.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + row[c])));

            var item = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, added.ContentId, language);
            // The item is the history row with the highest Id for this content and language. A
            // DBNull column comes back as null and prints as nothing after "=".
            Console.WriteLine("Item: {0}", string.Join(", ", item.AllKeys.Select(k => k + "=" + item[k])));
        }
    }
}
