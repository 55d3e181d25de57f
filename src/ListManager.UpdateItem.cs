/*
 * Saves an edit to a list item as a new version in the list's "<TableName>History" table instead
 * of changing the current rows. UpdateAndApproveListItem finds the list by name, takes over the
 * item's task for the user when needed, then runs UpdateListItem and, only if that returns Ok,
 * ApproveListItem. UpdateListItem checks that the user's task status is Updatable. It then uses
 * TakeVersionCopy to clone the newest bundle's rows under a fresh bundle GUID and points the task
 * and content at that GUID. Next it builds one parameterized UPDATE from posted values, computed
 * defaults and uploaded files, for the row of the given content and language in the new bundle.
 * After that update succeeds, UpdateNoMultiLanguageFields copies the columns that are not
 * per-language from the edited row to the other rows of the same bundle.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using BLL.Helpers;
using ExpressionEvaluator;
using MCMS.BOL;
using MCMS.Common.Exceptions;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;

namespace BLL
{
    public partial class ListManager
    {
        /// <summary>
        /// Clones the newest version of a content under the bundle GUID passed in. The newest
        /// BundleGuid is taken from the content's history row with the highest Id. Every row
        /// carrying that BundleGuid is then re-inserted with the new GUID, so all language rows of
        /// the bundle are copied, not only this content's row. If the content has no history row,
        /// ExecuteScalar yields null and nothing is inserted. Id is left out of the column list, so
        /// the copies do not reuse the source Ids. The context's connection is opened here and
        /// closed in the finally block, even if a command throws.
        /// </summary>
        public static void TakeVersionCopy(int listId, Guid contentId, Guid guid)
        {

            var list = GetListById(listId);

            var columns = GetListColumnsByListId(listId);

            using (var ctx = new MCMSContext())
            {

                var conn = ctx.Database.Connection as SqlConnection;
                try
                {
                    conn.Open();

                    var cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // Ordering by Id descending with TOP 1 treats the most recently inserted
                    // history row as the current version.
                    cmd.CommandText = "SELECT TOP 1 BundleGuid From [" + list.TableName + "History] WHERE ContentId=@ContentId ORDER By Id Desc";
                    cmd.Parameters.AddWithValue("ContentId", contentId);

                    var result = (Guid?)cmd.ExecuteScalar();

                    if (result != null)
                    {
                        // The column list comes from the list's column metadata, not from the
                        // table. For example, columns Id, Title and Body give "INSERT INTO
                        // [NewsHistory] (Title,Body,BundleGuid) SELECT Title,Body, @NewBundleGuid
                        // From [NewsHistory] WHERE BundleGuid=@OldBundleGuid".
                        var fieldNames = columns.Where(c => c.FieldName != "Id").Select(c => c.FieldName).ToArray();
                        var fieldList = string.Join(",", fieldNames);

                        var cmd2 = new SqlCommand();
                        cmd2.Connection = conn;
                        cmd2.CommandText = "INSERT INTO [" + list.TableName + "History] (" + fieldList + ",BundleGuid) SELECT " + fieldList + ", @NewBundleGuid From [" + list.TableName + "History] WHERE BundleGuid=@OldBundleGuid";
                        cmd2.Parameters.AddWithValue("NewBundleGuid", guid);
                        cmd2.Parameters.AddWithValue("OldBundleGuid", result);
                        cmd2.ExecuteNonQuery();
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Copies the values of columns not marked IsMultiLanguage from one edited row to every
        /// other row in the same bundle, so shared fields stay equal across languages. For example,
        /// if Price is shared and the English row was just set to 10, the other language rows of
        /// that bundle also get 10. The source row's Id comes from
        /// GetListItemByListIdContentIdSitelanguageId for this content and language. For that
        /// reason it is called only after the main UPDATE has run. When no shared columns exist, no
        /// SQL is sent.
        /// </summary>
        private static void UpdateNoMultiLanguageFields(int listId, Guid bundleGuid, Guid contentId, Guid siteLanguageId)
        {
            using (var ctx = new MCMSContext())
            {


                var list = GetListById(listId);

                var columns = GetListColumnsByListId(listId);

                var updatedItem = GetListItemByListIdContentIdSitelanguageId(listId, contentId, siteLanguageId);

                // Id and SiteLanguageId are excluded, so the copy never overwrites a row's
                // identity or its language.
                var notMultiLanguageColumns = columns.Where(l => !l.IsMultiLanguage && l.FieldName != "Id" && l.FieldName != "SiteLanguageId").ToList();
                if (notMultiLanguageColumns.Any())
                {
                    var conn = ctx.Database.Connection as SqlConnection;
                    try
                    {
                        conn.Open();

                        // Each shared column becomes one assignment from the joined source row.
                        // For a Price column on table News this gives
                        // "[NewsHistory].Price=SourceTable.Price".
                        var assignments = notMultiLanguageColumns.Select(c => "[" + list.TableName + "History]." + c.FieldName + "=SourceTable." + c.FieldName).ToArray();
                        var setList = string.Join(",", assignments);

                        var cmd2 = new SqlCommand();
                        cmd2.Connection = conn;
                        // The table is joined to itself. Target rows are the bundle's rows whose
                        // Id differs from the source, and SourceTable is limited to the single
                        // source row. Each target row therefore receives the source row's values,
                        // and the source row itself is left untouched.
                        cmd2.CommandText = @"UPDATE
                                                            [" + list.TableName + @"History] 
                                                            SET " + setList + @"
                                                            FROM
                                                                [" + list.TableName + @"History]
                                                            INNER JOIN
                                                                [" + list.TableName + @"History] as SourceTable
                                                            ON
                                                                [" + list.TableName + @"History] .BundleGuid = @bundleGuid 
	                                                            And [" + list.TableName + @"History].Id<>@SourcedId 
	                                                            And SourceTable.Id=@SourcedId ";
                        cmd2.Parameters.AddWithValue("bundleGuid", bundleGuid);
                        cmd2.Parameters.AddWithValue("SourcedId", updatedItem["Id"]);
                        cmd2.ExecuteNonQuery();

                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Entry point that updates and then approves an item by list name. The result starts as
        /// Error and is returned at once when the list is missing or has Id 0. If the user has no
        /// task status for the item, or has not taken it, TakeOver is called first. UpdateListItem
        /// still rejects the update unless the status it reads is Updatable. ApproveListItem runs
        /// only when the update returns Ok, and its result replaces the update result.
        /// </summary>
        public static UpdateResult UpdateAndApproveListItem(string listName, Guid contentId, Guid siteLanguageId, NameValueCollection values, Guid userId, HttpFileCollectionBase files)
        {
            var result = new UpdateResult { ResultType = ResultType.Error };

            var list = GetListByListName(listName);
            if (list == null || list.Id == 0)
            {
                result.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Error));
                return result;
            }
            var userTaskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId,
                userId);
            if (userTaskStatus == null || userTaskStatus == ListItemTaskStatus.NotTaken)
            {
                TaskManager.TakeOver(list.Id, contentId, userId, TaskType.ListItem);
            }

            var user = UserManager.GetUserByUserId(userId);
            result = UpdateListItem(list.Id, contentId, siteLanguageId, values, user,files);
            if (result.ResultType == ResultType.Ok)
            {
                result = ApproveListItem(list, contentId, siteLanguageId, values, user, null);
            }
            return result;

        }
        /// <summary>
        /// Writes posted values into a new version of one item language row and returns alerts and
        /// the affected row count. The order is: task status check, version copy under a new GUID,
        /// task and content repointed to that GUID, task history entry, then per-column building of
        /// the UPDATE. Any alert gathered while building returns before SQL runs. By then the
        /// version copy, task and content changes have already been saved. ResultType becomes Ok
        /// only after the UPDATE executes.
        /// </summary>
        public static UpdateResult UpdateListItem(int listId, Guid contentId, Guid siteLanguageId, NameValueCollection values,
            UserViewModel user,HttpFileCollectionBase files)
        {
            // The default Failed is what callers see for a rejected task status, a validation
            // alert or any exception.
            var result = new UpdateResult { ResultType = ResultType.Failed };

            var userTaskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId,
                user.Id);
            // Only a status of exactly Updatable lets the edit through. A null status, or any
            // other status, adds an error alert naming the ContentId.
            if (userTaskStatus == null || userTaskStatus != ListItemTaskStatus.Updatable)
            {
                result.Alerts.Add(new Alert("Üzerinize almadığınız bir kaydı değiştirip kaydedemezsiniz. ContentId=" + contentId, NotificationType.Error));
                return result;
            }
            try
            {
                // content.TaskId.Value throws when the content has no task. The outer catch turns
                // that into an alert.
                var content = GetContentById(contentId);

                var task = TaskManager.GetTaskById(content.TaskId.Value);
                // The UPDATE below filters on task.BundleGuid, so it changes only the fresh
                // copies. The rows of the previous bundle stay as they were and remain the prior
                // version.
                var newBundleGuid = Guid.NewGuid();
                TakeVersionCopy(listId, contentId, newBundleGuid);
                task.BundleGuid = newBundleGuid;
                TaskManager.UpdateFromViewModel(task);

                content.LiveBundleGuid = newBundleGuid;
                UpdateContent(content);

                // The task is read again after saving, so the history entry is built from the
                // stored task rather than the edited object.
                task = TaskManager.GetTaskById(task.Id);

                using (var taskHistoryBSO = new TaskHistoryBSO())
                {
                    taskHistoryBSO.InsertTaskHistoryFromTask(task, 8, null);
                }

                using (var ctx = new MCMSContext())
                {

                    var list = GetListById(listId);

                    var columns = GetListColumnsByListId(listId);
                    // update olayında date time olanlara updateten önce alanı gireni güncelledik
                    var titleColumnIndex = columns.FindIndex(i =>
                        i.FieldName == "Title" && string.IsNullOrWhiteSpace(i.DefaultUpdateValue));
                    // This only has an effect when the posted Title is empty, because defaults are
                    // used only in that case at the check below.
                    if (titleColumnIndex > -1)
                        columns[titleColumnIndex].DefaultUpdateValue = "DateTime.Now()";


                    var conn = ctx.Database.Connection as SqlConnection;
                    // The SET list grows one entry per column, each bound to a parameter named by
                    // the column's Id. For example, "UPDATE  [NewsHistory] SET
                    // Title=@12,Body=@13".
                    var cmd = new SqlCommand("", conn);
                    var setList = new StringBuilder();
                    cmd.CommandText = "UPDATE  [" + list.TableName + "History] SET ";
                    foreach (var listColumn in columns)
                    {
                        // Identity and language columns are never written by this loop.
                        if (listColumn.FieldName == "Id" || listColumn.FieldName == "SiteLanguageId")
                            continue;
                        // The key check ignores case. A column whose key is absent keeps value
                        // null, and outside the default and file paths it is left out of the SET
                        // list, so its stored value stays as copied.
                        var hasKey = values.AllKeys.Any(v => v.ToLower(new System.Globalization.CultureInfo("en-US")) == listColumn.FieldName.ToLower(new System.Globalization.CultureInfo("en-US")));
                        string value = null;
                        if (hasKey) value = values[listColumn.FieldName];
                        // The default expression is used only when the column has one and the
                        // posted value is missing or empty. Otherwise posted input and files are
                        // used.
                        if (listColumn.DefaultUpdateValue != null && string.IsNullOrEmpty(value))
                        {

                            object defaultValue = null;
                            try
                            {
                                // The expression text can use ContentHelper, which wraps the
                                // posted values, User, which wraps the current user, and
                                // ConvertHelper, along with the default types. It is parsed,
                                // compiled and evaluated for each column that needs a default.
                                var ce = new CompiledExpression(listColumn.DefaultUpdateValue);
                                ce.RegisterDefaultTypes();
                                ce.RegisterType("ContentHelper", new ContentHelper(values));
                                ce.RegisterType("User", new UserHelper(user));
                                ce.RegisterType("ConvertHelper", new ConvertHelper());
                                ce.Parse();
                                ce.Compile();
                                defaultValue = ce.Eval();
                            }
                            catch (Exception ex)
                            {
                                // A failed Title default falls back to the current time. Any other
                                // column gets an alert and is skipped, and that alert later stops
                                // the UPDATE.
                                if (listColumn.FieldName == "Title")
                                    defaultValue = DateTime.Now;
                                else
                                {
                                    result.Alerts.Add(new Alert(listColumn.Title + " varsayılan değeri hesaplanamadı: " + ex.Message, NotificationType.Error));
                                    continue;
                                }
                            }


                            // For unique columns the string form of the default goes through
                            // CheckForUniqueness, which can add alerts. Whatever it returns is
                            // what gets bound.
                            if (listColumn.IsUnique)
                            {
                                value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, defaultValue.ToString(),
                                   result.Alerts);
                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), defaultValue);
                            }
                            setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                            // The computed default is written back into the posted collection.
                            // UpdateAndApproveListItem passes that same collection on to
                            // ApproveListItem.
                            values[listColumn.FieldName] = defaultValue.ToString();

                        }
                        else
                        {
                            // File columns accept three inputs: a "remove" marker, a posted string
                            // such as an existing path, or an uploaded file whose form name equals
                            // the field name.
                            if (listColumn.Type == EditorType.File)
                            {
                                var fileKey = values.AllKeys.FirstOrDefault(v => v.ToLower(new System.Globalization.CultureInfo("en-US")) == listColumn.FieldName.ToLower(new System.Globalization.CultureInfo("en-US")));
                                // "remove" sets the column to NULL. If the column is required, an
                                // alert is added instead, and that stops the UPDATE.
                                if (fileKey != null && values[fileKey] == "remove")
                                {
                                    if (listColumn.IsRequired)
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));
                                    }
                                    setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                                    if (listColumn.IsStoredInDb)
                                    {
                                        // A typed VarBinary parameter is used here. AddWithValue
                                        // with DBNull infers a character type, which SQL Server
                                        // will not convert implicitly to a binary column.
                                        cmd.Parameters.Add(listColumn.Id.ToString(), SqlDbType.VarBinary);
                                        cmd.Parameters[listColumn.Id.ToString()].IsNullable = true;
                                        cmd.Parameters[listColumn.Id.ToString()].Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                    }
                                }
                                else if (value != null || (files != null && files.Count > 0))
                                {

                                    if (value != null)
                                    {
                                        setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), value);
                                    }
                                    else if (files[listColumn.FieldName] != null)
                                    {
                                        if (listColumn.IsStoredInDb)
                                        {
                                            // Reads exactly ContentLength bytes from the upload
                                            // stream and stores them in the column. The reader and
                                            // the stream are then closed.
                                            byte[] imageBytes = null;
                                            var iStream = files[listColumn.FieldName].InputStream;
                                            var reader = new BinaryReader(iStream);
                                            imageBytes = reader.ReadBytes(files[listColumn.FieldName].ContentLength);

                                            setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), imageBytes);
                                            reader.Close();
                                            reader.Dispose();
                                            iStream.Close();
                                            iStream.Dispose();
                                        }
                                        else if (ExecutableFileExtensions.Contains(Path.GetExtension(files[listColumn.FieldName].FileName).ToLowerInvariant()))
                                        {
                                            result.Alerts.Add(new Alert(listColumn.Title + " için bu dosya türü yüklenemez.", NotificationType.Error));
                                        }
                                        else
                                        {
                                            // Makes sure the folders ~/documents, ~/documents/file
                                            // and ~/documents/file/<TableName> exist before
                                            // saving.
                                            if (!Directory.Exists(HostingEnvironment.MapPath("~/documents")))
                                            {
                                                Directory.CreateDirectory(
                                                    HostingEnvironment.MapPath("~/documents"));
                                            }
                                            if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file")))
                                            {
                                                Directory.CreateDirectory(
                                                    HostingEnvironment.MapPath("~/documents/file"));
                                            }
                                            if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file/" + list.TableName)))
                                            {
                                                Directory.CreateDirectory(
                                                    HostingEnvironment.MapPath("~/documents/file/" + list.TableName));
                                            }

                                            // Builds a site-relative path with a new GUID in it,
                                            // so repeated uploads of the same name do not collide.
                                            // For example, report.pdf on table News becomes
                                            // "/documents/file/News/report-<guid>.pdf". The file
                                            // is saved to the mapped physical path, and the
                                            // relative path is what the column stores.
                                            var physicalPath = string.Format("/documents/file/{0}/{1}-{2}{3}", list.TableName,
                                                Path.GetFileNameWithoutExtension(files[listColumn.FieldName].FileName),
                                                Guid.NewGuid(),
                                                Path.GetExtension(files[listColumn.FieldName].FileName));
                                            files[listColumn.FieldName].SaveAs(HostingEnvironment.MapPath("~" + physicalPath));

                                            setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), physicalPath);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For ordinary columns, only keys that are present are written. A
                                // column missing from the post keeps its copied value.
                                if (values.AllKeys.Any(v => v.ToLower(new System.Globalization.CultureInfo("en-US")) == listColumn.FieldName.ToLower(new System.Globalization.CultureInfo("en-US"))))
                                {
                                    // An empty password is skipped, so the stored hash stays
                                    // unchanged.
                                    if (listColumn.Type != EditorType.Password || !string.IsNullOrEmpty(value))
                                    {
                                        setList.Append((setList.Length == 0 ? "" : ",") + listColumn.FieldName + "=@" + listColumn.Id);
                                        if (listColumn.FieldName == "SiteLanguageId")
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), 1);
                                        }
                                        else
                                        {
                                            // A key that is present but has a null value writes
                                            // NULL.
                                            if (values[listColumn.FieldName] == null)
                                            {
                                                if (listColumn.IsUnique)
                                                {
                                                    value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, null,
                                                        result.Alerts);
                                                }
                                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                            }
                                            else
                                            {
                                                if (listColumn.IsUnique)
                                                {
                                                    value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, value,
                                                        result.Alerts);
                                                }
                                                // Length violations add alerts but still bind the
                                                // value. The alert stops the UPDATE at the check
                                                // after the loop.
                                                if (listColumn.MinLength != null && values[listColumn.FieldName].Length < listColumn.MinLength)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Minimum Uzunluk : " + listColumn.MinLength, NotificationType.Error));
                                                }
                                                if (listColumn.MaxLength != null && values[listColumn.FieldName].Length > listColumn.MaxLength)
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Maximum Uzunluk : " + listColumn.MaxLength, NotificationType.Error));
                                                }

                                                // Dates are parsed with the current culture.
                                                // Unparsable input becomes an alert when the column
                                                // is required and NULL when it is not.
                                                if (listColumn.Type == EditorType.DateTime || listColumn.Type == EditorType.Date)
                                                {
                                                    DateTime date;
                                                    if (DateTime.TryParse(value, out date))
                                                    {
                                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), date);
                                                    }
                                                    else if (listColumn.IsRequired)
                                                    {
                                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                    }
                                                    else
                                                    {
                                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                                    }
                                                }
                                                else if (listColumn.Type == EditorType.Decimal)
                                                {
                                                    decimal dec;
                                                    if (decimal.TryParse(value, out dec))
                                                    {
                                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), dec);
                                                    }
                                                    else if (listColumn.IsRequired)
                                                    {
                                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                    }
                                                    else
                                                    {
                                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                                    }
                                                }
                                                else if (listColumn.Type == EditorType.TextArea || listColumn.Type == EditorType.RichText)
                                                {
                                                    if (string.IsNullOrEmpty(value))
                                                    {
                                                        if (listColumn.IsRequired)
                                                        {
                                                            result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));

                                                        }
                                                        else
                                                        {
                                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                                        }

                                                    }
                                                    else cmd.Parameters.AddWithValue(listColumn.Id.ToString(), HttpUtility.HtmlDecode(value));

                                                }
                                                else if (listColumn.IsRequired && string.IsNullOrEmpty(value))
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Error));
                                                }
                                                else
                                                {
                                                    // Passwords are stored as the hash returned by
                                                    // FormsAuthentication with the "md5" option, never
                                                    // as the posted text.
                                                    if (listColumn.Type == EditorType.Password)
                                                    {
                                                        value = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(
                                                            value, "md5");
                                                    }

                                                    cmd.Parameters.AddWithValue(listColumn.Id.ToString(), value);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Any alert from validation, uniqueness, defaults or files returns the result
                    // before the connection opens. ResultType stays Failed.
                    if (result.Alerts.Any())
                    {
                        return result;
                    }
                    // The WHERE clause targets this content's row for the given language in the
                    // new bundle. The trailing SELECT @@ROWCOUNT lets ExecuteScalar return how
                    // many rows were updated.
                    cmd.CommandText = cmd.CommandText + setList + " WHERE ContentId=@contentId AND SiteLanguageId=@siteLanguageId AND BundleGuid=@bundleGuid SELECT @@ROWCOUNT";
                    cmd.Parameters.AddWithValue("contentId", contentId);
                    cmd.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                    cmd.Parameters.AddWithValue("bundleGuid", task.BundleGuid);
                    try
                    {
                        conn.Open();
                        // @@ROWCOUNT is an int, so the cast holds. A result of 0 means no row
                        // matched, yet it is still reported as Ok.
                        result.AffectedRows = (int)cmd.ExecuteScalar();
                        result.ResultType = ResultType.Ok;
                        // Shared columns are synced only after the UPDATE succeeds. If the sync
                        // throws, the catch below sets Failed even though the UPDATE has already
                        // run.
                        UpdateNoMultiLanguageFields(listId, task.BundleGuid.Value, contentId, siteLanguageId);
                    }
                    catch (Exception ex)
                    {
                        // The exception message is added as an alert, followed by the inner
                        // exception's message when there is one.
                        result.ResultType = ResultType.Failed;
                        result.Alerts.Add(new Alert() { Message = ex.Message, NotificationType = NotificationType.Error });
                        if (ex.InnerException != null)
                        {
                            result.Alerts.Add(new Alert() { Message = ex.InnerException.Message, NotificationType = NotificationType.Error });
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions from loading the content or task, the version copy, saving the task
                // or content, or writing history end up here. Their messages become alerts and the
                // result stays Failed.
                result.Alerts.Add(new Alert() { Message = ex.Message, NotificationType = NotificationType.Error });
                if (ex.InnerException != null)
                {
                    result.Alerts.Add(new Alert() { Message = ex.InnerException.Message, NotificationType = NotificationType.Error });
                }
            }
            // Returns Ok with AffectedRows only when the UPDATE ran. Every other path returns
            // Failed with its alerts.
            return result;
        }
    }
}
