/*
 * Validates a submitted form against a list's column definitions and writes it as a new row in
 * that list's History table. The INSERT statement is built column by column, with one parameter
 * per column named after the column id. The caller's workflow task status decides entry: a new
 * item needs a NewTask status and an edit needs an EditTask status on that content. Values come
 * from the form, from evaluated default expressions, from uploads saved to disk or stored as
 * bytes, or from the previous version's row. After the insert, shared columns are copied onto the
 * other rows of the new bundle, and the content's task is created or moved to that bundle.
 */
using System;
using System.Globalization;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using ExpressionEvaluator;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using System.Collections.Specialized;
using MCMS.Common.Extension;
using System.Data.Entity.Infrastructure;
using MCMS.Common.Models.DbModels;
using Omu.ValueInjecter;
using System.Web.Hosting;
using System.IO;
using System.Text;
using MCMS.Common.Models.Enumeration;


namespace BLL
{
    public partial class ListManager
    {
        /// <summary>
        /// Extensions the web server runs as code; a file column saved under the site does not take them
        /// </summary>
        private static readonly string[] ExecutableFileExtensions = { ".asp", ".aspx", ".ashx", ".asmx", ".axd", ".cshtml", ".vbhtml", ".svc" };

        /// <summary>
        /// Returns an InsertResult whose Alerts explain each failure; exceptions are turned into
        /// alerts rather than thrown. For a new item contentId is null and a content record is
        /// created; otherwise a new version is added for the existing content. Form keys are
        /// matched to column field names without regard to case.
        /// </summary>
        public static InsertResult InsertListItem(int listId, Guid? contentId, Guid siteLanguageId, NameValueCollection values, UserViewModel user, HttpFileCollectionBase files)
        {

            // The result stays Failed on every early return; only the full successful path near
            // the end sets it to Success.
            var result = new InsertResult();
            result.ResultType = ResultType.Failed;

            // The status is looked up for this list, content and user; for a new item the content
            // id is null.
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, user.Id);

            // Editing existing content requires the user to hold an EditTask status on that
            // record.
            if (contentId.HasValue)
            {
                if (taskStatus == null || taskStatus != ListItemTaskStatus.EditTask)
                {
                    result.Alerts.Add(new Alert("Üzerinize almadığınız bir kayda ekleyemezsiniz.", NotificationType.Failed));
                    return result;
                }
            }

            // Creating a record requires a NewTask status granted by the list's workflow for this
            // user.
            if (contentId == null)
            {
                if (taskStatus == null || taskStatus != ListItemTaskStatus.NewTask)
                {

                    result.Alerts.Add(new Alert("WorkFlow tanımında bu task için yetkiniz bulunmamaktadır.", NotificationType.Failed));
                    return result;
                }
            }


            try
            {
                // The context is used only for its database connection; the insert and update
                // commands run on that connection.
                using (var dbLocal = new MCMSContext())
                {

                    var list = GetListById(listId);
                    var listColumns = GetListColumnsByListId(listId);

                    // File columns are left out here because their value arrives through the
                    // uploaded files rather than the form, and they are checked later in the loop.
                    var requiredColumns = listColumns.Where(c => c.IsRequired && c.Type != (int)CmsColumnType.Files);

                    if (contentId != null)
                    {
                        // On an edit, an empty password is allowed because the loop below copies
                        // the previous version's stored value instead.
                        requiredColumns = requiredColumns.Where(c => c.Type != (int)CmsColumnType.Password);
                    }

                    foreach (var requiredColumn in requiredColumns)
                    {
                        // A column with a default expression is never reported as missing, because
                        // the default fills it in below.
                        if (requiredColumn.DefaultInsertValue == null)
                        {
                            if (!(values.AllKeys.Any(k => k.ToLower(new CultureInfo("en-US")) == requiredColumn.FieldName.ToLower(new CultureInfo("en-US")))) || string.IsNullOrEmpty(values[requiredColumn.FieldName]))
                            {
                                result.Alerts.Add(new Alert(requiredColumn.Title + " Alanı boş geçilemez.", NotificationType.Failed));
                            }
                        }
                    }

                    // All missing required fields are reported together before any SQL is built.
                    if (result.Alerts.Any())
                    {
                        return result;
                    }

                    var sqlconn = dbLocal.Database.Connection as SqlConnection;

                    // A Title column without its own default gets the expression "DateTime.Now()".
                    // A blank title is therefore filled with the current time, and if the
                    // expression fails the catch below also falls back to DateTime.Now.
                    var titleColumnIndex = listColumns.FindIndex(i => i.FieldName == "Title" && string.IsNullOrWhiteSpace(i.DefaultInsertValue));
                    if (titleColumnIndex > -1) { listColumns[titleColumnIndex].DefaultInsertValue = "DateTime.Now()"; }

                    // The command text is assigned only after every column has been processed;
                    // parameters are added to this command as the loop goes.
                    var cmd = new SqlCommand("", sqlconn);

                    // These two builders grow in step: each appended field name is paired with one
                    // value expression, in the same order. The comma is added only when the
                    // builder already has content.
                    var fieldNames = new StringBuilder();
                    var insertValues = new StringBuilder();

                    foreach (var listColumn in listColumns)
                    {
                        // Id is skipped because the database generates it; SCOPE_IDENTITY returns
                        // it after the insert.
                        if (listColumn.FieldName != "Id")
                        {
                            // key holds the submitted value, or an empty string when the form has
                            // no matching key.
                            var key = string.Empty;
                            var foundKey = values.AllKeys.FirstOrDefault(v => v.ToLower(new CultureInfo("en-US")) == listColumn.FieldName.ToLower(new CultureInfo("en-US")));
                            if (foundKey != null) { key = values[foundKey]; }

                            // The default expression is used only when the column has one and the
                            // submitted value passes the IsNull check.
                            if (listColumn.DefaultInsertValue != null && key.IsNull())
                            {
                                object defaultValue = null;
                                try
                                {
                                    // The expression is parsed, compiled and evaluated. Helper
                                    // objects for the form values, the current user and
                                    // conversions are registered first so the expression can refer
                                    // to them by name.
                                    var parser = new CompiledExpression(listColumn.DefaultInsertValue);

                                    parser.RegisterDefaultTypes();
                                    parser.RegisterType("ContentHelper", new BLL.Helpers.ContentHelper(values));
                                    parser.RegisterType("User", new BLL.Helpers.UserHelper(user));
                                    parser.RegisterType("ConvertHelper", new BLL.Helpers.ConvertHelper());
                                    parser.Parse();
                                    parser.Compile();
                                    defaultValue = parser.Eval();
                                }
                                catch (Exception ex)
                                {
                                    // A failing Title expression falls back to the current time.
                                    // Any other failing default adds an alert and skips the
                                    // column, and the insert is later refused because of that
                                    // alert.
                                    if (listColumn.FieldName == "Title")
                                    {
                                        defaultValue = DateTime.Now;
                                    }
                                    else
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " varsayılan değeri hesaplanamadı: " + ex.Message, NotificationType.Failed));
                                        continue;
                                    }
                                }

                                if (listColumn.IsUnique)
                                {
                                    // The uniqueness check receives the default as a string; the
                                    // value it returns replaces the default, and it may add alerts
                                    // to the result.
                                    defaultValue = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, defaultValue.ToString(), result.Alerts);
                                }

                                fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                // Parameter names are the column id as text, matching the
                                // placeholder. For example, column id 12 gives the placeholder
                                // "@12" and the parameter "12".
                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), defaultValue);
                                // The computed default is written back into the form values.
                                // Because ContentHelper is built over this same collection for
                                // each column, later default expressions can see earlier results.
                                values[listColumn.FieldName] = defaultValue.ToString();

                            }
                            else
                            {
                                // SiteLanguageId always comes from the method argument, not from
                                // the form.
                                if (listColumn.FieldName == "SiteLanguageId")
                                {
                                    fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                    insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                    cmd.Parameters.AddWithValue(listColumn.Id.ToString(), siteLanguageId);
                                }

                                // A non-file column whose field is absent from the form is left
                                // out of the INSERT, so the database's own default or NULL
                                // applies. File columns continue, since their content arrives in
                                // files.
                                if (listColumn.Type != (int)CmsColumnType.Files)
                                {
                                    if (!(values.AllKeys.Any(v => v.ToLower(new CultureInfo("en-US")) == listColumn.FieldName.ToLower(new CultureInfo("en-US")))))
                                    {
                                        continue;
                                    }
                                }

                                // An empty password either keeps the old value or is reported as
                                // missing, so a blank field never overwrites a stored password.
                                if (string.IsNullOrEmpty(values[listColumn.FieldName]) && listColumn.Type == (int)CmsColumnType.Password)
                                {
                                    // On an edit of a column shared across languages, the value is
                                    // taken by subselect from the latest history row, whose Id
                                    // comes from GetLastListItemVersionByListIdContentId.
                                    if (contentId.HasValue && !listColumn.IsMultiLanguage)
                                    {

                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        var dtTemp = GetLastListItemVersionByListIdContentId(listId, contentId.Value);
                                        if (dtTemp.Rows.Count > 0)
                                        {
                                            insertValues.Append((insertValues.Length == 0 ? "" : ",") + string.Format("(SELECT {0} FROM {1} WHERE Id={2} )", listColumn.FieldName, list.TableName + "History", dtTemp.Rows[0]["Id"]));
                                        }
                                    }
                                    else if (listColumn.IsRequired)
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Failed));
                                    }
                                }
                                else if (values[listColumn.FieldName] == null && listColumn.Type != (int)CmsColumnType.Files)
                                {
                                    // The key exists in the form but holds null, so the column is
                                    // stored as NULL.
                                    fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                    insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                    cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                }
                                else
                                {
                                    // value may be replaced by the uniqueness check; the length
                                    // checks below still measure the raw form value.
                                    var value = values[listColumn.FieldName];

                                    if (listColumn.IsUnique)
                                    {
                                        value = CheckForUniqueness(listId, contentId, siteLanguageId, listColumn, value, result.Alerts);
                                    }

                                    // A length violation adds an alert; processing continues so
                                    // that every problem is reported, and the insert is refused
                                    // after the loop.
                                    if (listColumn.MinLength != null && (values[listColumn.FieldName].Length < listColumn.MinLength))
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Minimum Uzunluk : " + listColumn.MinLength, NotificationType.Failed));
                                    }

                                    if (listColumn.MaxLength != null && (values[listColumn.FieldName].Length > listColumn.MaxLength))
                                    {
                                        result.Alerts.Add(new Alert(listColumn.Title + " Maximum Uzunluk : " + listColumn.MaxLength, NotificationType.Failed));
                                    }

                                    // Dates are parsed with the current culture. Text that cannot
                                    // be parsed becomes NULL without an alert, so a mistyped date
                                    // is silently cleared.
                                    if (listColumn.Type == (int)CmsColumnType.DateTime || listColumn.Type == (int)CmsColumnType.Date)
                                    {
                                        var valueDateTime = new DateTime();
                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        if (DateTime.TryParse(value, out valueDateTime))
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), valueDateTime);
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                        }
                                    }
                                    else if (listColumn.Type == (int)CmsColumnType.Money)
                                    {
                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        decimal valueDecimal;
                                        // If decimal parsing fails on a required column, an alert
                                        // is added and no parameter is added. This is harmless
                                        // because the alert stops the insert after the loop. On an
                                        // optional column the value becomes NULL.
                                        if (decimal.TryParse(value, out valueDecimal))
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), valueDecimal);
                                        }
                                        else
                                        {
                                            if (listColumn.IsRequired)
                                            {
                                                result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Failed));
                                            }
                                            else
                                            {
                                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                            }
                                        }
                                    }
                                    else if (listColumn.Type == (int)CmsColumnType.HTML || listColumn.Type == (int)CmsColumnType.Summernote)
                                    {
                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                        insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        // HTML editor content arrives encoded and is decoded
                                        // before storage; for example "&lt;p&gt;" is stored as
                                        // "<p>". An empty value becomes NULL.
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                        }
                                        else
                                        {
                                            cmd.Parameters.AddWithValue(listColumn.Id.ToString(), HttpUtility.HtmlDecode(value));
                                        }
                                    }
                                    else if (listColumn.Type == (int)CmsColumnType.Files)
                                    {

                                        // A form value of "remove" for a file column clears the
                                        // stored file. The form value is then no longer used for
                                        // this column.
                                        var removeFileKey = values.AllKeys.FirstOrDefault(v => v.ToLower(new CultureInfo("en-US")) == listColumn.FieldName.ToLower(new CultureInfo("en-US")));

                                        if (removeFileKey != null && values[removeFileKey] == "remove")
                                        {
                                            if (listColumn.IsRequired)
                                            {
                                                result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Failed));
                                            }
                                            fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                            insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);

                                            // A file stored in the database gets an explicitly
                                            // VarBinary NULL parameter, so the null has a binary
                                            // type for the varbinary column; a path column gets an
                                            // untyped NULL.
                                            if (listColumn.IsStoredInDb)
                                            {
                                                cmd.Parameters.Add(listColumn.Id.ToString(), System.Data.SqlDbType.VarBinary);
                                                cmd.Parameters[listColumn.Id.ToString()].IsNullable = true;
                                                cmd.Parameters[listColumn.Id.ToString()].Value = DBNull.Value;
                                            }
                                            else
                                            {
                                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), DBNull.Value);
                                            }
                                        }
                                        else
                                        {
                                            // With no form value and no upload, an edit of a
                                            // column shared across languages keeps the previous
                                            // version's file via a subselect. A new item reports a
                                            // missing required file; the column is then skipped.
                                            if (value == null)
                                            {
                                                if (files == null || files[listColumn.FieldName] == null)
                                                {
                                                    if (contentId != null && !listColumn.IsMultiLanguage)
                                                    {
                                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                                        var dtTemp = GetLastListItemVersionByListIdContentId(listId, contentId.Value);
                                                        if (dtTemp.Rows.Count > 0)
                                                        {
                                                            insertValues.Append((insertValues.Length == 0 ? "" : ",") + string.Format("(SELECT {0} FROM {1} WHERE Id={2} )", listColumn.FieldName, list.TableName + "History", dtTemp.Rows[0]["Id"]));
                                                        }
                                                    }
                                                    else if (listColumn.IsRequired)
                                                    {
                                                        result.Alerts.Add(new Alert(listColumn.Title + " Alanı boş geçilemez.", NotificationType.Failed));
                                                    }
                                                    continue;
                                                }
                                            }
                                            // A non-null form value, such as an already stored
                                            // path, is saved as given, and any upload for the
                                            // column is ignored.
                                            if (value != null)
                                            {
                                                fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                                insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                                cmd.Parameters.AddWithValue(listColumn.Id.ToString(), value);
                                            }
                                            else
                                            {
                                                fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);
                                                insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);

                                                if (listColumn.IsStoredInDb)
                                                {
                                                    // The whole upload is read into memory using the
                                                    // request's ContentLength and stored as bytes in the
                                                    // column. The reader and stream are closed
                                                    // afterwards.
                                                    byte[] fileBytes = null;
                                                    Stream stream = files[listColumn.FieldName].InputStream;
                                                    BinaryReader br = new BinaryReader(stream);
                                                    fileBytes = br.ReadBytes(files[listColumn.FieldName].ContentLength);
                                                    cmd.Parameters.AddWithValue(listColumn.Id.ToString(), fileBytes);
                                                    br.Close();
                                                    br.Dispose();
                                                    stream.Close();
                                                    stream.Dispose();
                                                }
                                                else if (ExecutableFileExtensions.Contains(Path.GetExtension(files[listColumn.FieldName].FileName).ToLowerInvariant()))
                                                {
                                                    result.Alerts.Add(new Alert(listColumn.Title + " için bu dosya türü yüklenemez.", NotificationType.Failed));
                                                }
                                                else
                                                {
                                                    // The folder chain documents/file/<TableName> is
                                                    // created level by level when it is missing.
                                                    if (!Directory.Exists(HostingEnvironment.MapPath("~/documents")))
                                                    {
                                                        Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents"));
                                                    }
                                                    if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file")))
                                                    {
                                                        Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents/file"));
                                                    }
                                                    if (!Directory.Exists(HostingEnvironment.MapPath("~/documents/file/" + list.TableName)))
                                                    {
                                                        Directory.CreateDirectory(HostingEnvironment.MapPath("~/documents/file/" + list.TableName));
                                                    }
                                                    // The stored path is relative to the site root. A
                                                    // GUID is inserted so that files with the same name
                                                    // do not overwrite each other. For example, table
                                                    // "News" and upload "report.pdf" give
                                                    // "/documents/file/News/report-<guid>.pdf".
                                                    var path = string.Format("/documents/file/{0}/{1}-{2}{3}",
                                                                                                   list.TableName,
                                                                                                   Path.GetFileNameWithoutExtension(files[listColumn.FieldName].FileName),
                                                                                                   Guid.NewGuid().ToString(),
                                                                                                   Path.GetExtension(files[listColumn.FieldName].FileName));
                                                    // The file is written to disk before the database
                                                    // insert; a later failure leaves the file on disk.
                                                    files[listColumn.FieldName].SaveAs(HostingEnvironment.MapPath("~" + path));
                                                    cmd.Parameters.AddWithValue(listColumn.Id.ToString(), path);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        fieldNames.Append((fieldNames.Length == 0 ? "" : ",") + listColumn.FieldName);

                                        insertValues.Append((insertValues.Length == 0 ? "" : ",") + "@" + listColumn.Id);
                                        // A password is stored as its MD5 hash from
                                        // FormsAuthentication; every other plain column is stored
                                        // as the submitted text.
                                        if (listColumn.Type == (int)CmsColumnType.Password)
                                        {
                                            value = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(value, "md5");
                                        }
                                        cmd.Parameters.AddWithValue(listColumn.Id.ToString(), value);
                                    }
                                }
                            }
                        }
                    }

                    // Any alert raised in the loop aborts the save before the connection is
                    // opened, so nothing is written.
                    if (result.Alerts.Any())
                    {
                        return result;
                    }

                    // BundleGuid and ContentId are always inserted. Their parameters are added
                    // only after the bundle and content are known.
                    fieldNames.Append(",BundleGuid");
                    insertValues.Append(",@BundleGuid");

                    fieldNames.Append(",ContentId");
                    insertValues.Append(",@ContentId");

                    // The opening parenthesis of the field list is part of the command text, so
                    // only the closing one is appended here.
                    fieldNames.Append(")");

                    // SCOPE_IDENTITY is appended to the batch so that ExecuteScalar returns the Id
                    // of the row just inserted.
                    cmd.CommandText = "INSERT INTO [" + list.TableName + "History] (" + fieldNames + " VALUES (" + insertValues + ") SELECT SCOPE_IDENTITY()";

                    try
                    {
                        sqlconn.Open();


                        // One GUID marks every row of this save. The content's LiveBundleGuid, the
                        // task and the follow-up UPDATE all refer to it.
                        var bundleGuid = Guid.NewGuid();

                        ContentViewModel content;
                        if (contentId == null)
                        {
                            // A new item gets a fresh content record that is neither live nor
                            // deleted.
                            content = InsertContent(new ContentViewModel()
                            {
                                IsLive = false,
                                IsDeleted = false
                            });
                        }
                        else
                        {
                            // An unknown content id ends the save here; the finally block still
                            // closes the connection.
                            content = GetContentById(contentId.Value);
                            if (content == null)
                            {
                                result.Alerts.Add(new Alert("Bu ContentId ile ilişkili kayıt bulunamadı.", NotificationType.Failed));
                                return result;
                            }
                            // TakeVersionCopy receives the same bundle GUID before the insert. The
                            // UPDATE below works on rows carrying that GUID other than the
                            // inserted one.
                            TakeVersionCopy(listId, contentId.Value, bundleGuid);
                        }

                        content.LiveBundleGuid = bundleGuid;

                        cmd.Parameters.AddWithValue("BundleGuid", bundleGuid);
                        cmd.Parameters.AddWithValue("ContentId", content.Id);

                        // The insert runs only now, after the content record exists, so ContentId
                        // refers to a real content record.
                        var insertedId = cmd.ExecuteScalar();


                        // Columns not marked multi-language hold one value for all languages, so
                        // the new row's values are pushed to the other rows of the bundle. Id and
                        // SiteLanguageId are excluded because they identify each row.
                        var importedColumns =
                                       listColumns.Where(
                                           l => l.IsMultiLanguage == false && l.FieldName != "Id" && l.FieldName != "SiteLanguageId").ToList();

                        if (importedColumns.Any())
                        {
                            // Builds the SET list. For example, table "News" with columns Title
                            // and Image gives
                            // "[NewsHistory].Title=SourceTable.Title,[NewsHistory].Image=SourceTable.Image".
                            var columnNames = importedColumns.Select(c => "[" + list.TableName + "History]." + c.FieldName + "=SourceTable." + c.FieldName).ToArray();

                            var betweenJoin = string.Join(",", columnNames);

                            var updateMultiLanguageColumnsWithImportedValuesCmd = new SqlCommand();
                            updateMultiLanguageColumnsWithImportedValuesCmd.Connection = sqlconn;

                            // A self-join on the History table: each row with the new bundle GUID,
                            // apart from the inserted one, takes its shared column values from the
                            // inserted row, which is aliased SourceTable.
                            updateMultiLanguageColumnsWithImportedValuesCmd.CommandText =
                @"UPDATE
                                                            [" + list.TableName + "History] " +
                @"SET " + betweenJoin + @"
                                                          FROM
                                                                [" + list.TableName + @"History]
                                                          INNER JOIN
                                                                [" + list.TableName + @"History] as SourceTable
                                                          ON
                                                               [" + list.TableName + @"History] .BundleGuid = @NewBundleGuid 
	                                                            And [" + list.TableName + @"History].Id<>@InsertedId 
	                                                            And SourceTable.Id=@InsertedId ";

                            updateMultiLanguageColumnsWithImportedValuesCmd.Parameters.AddWithValue("NewBundleGuid", bundleGuid);
                            updateMultiLanguageColumnsWithImportedValuesCmd.Parameters.AddWithValue("InsertedId", insertedId);
                            updateMultiLanguageColumnsWithImportedValuesCmd.ExecuteNonQuery();

                        }


                        // Content without a task gets a NewTask task bound to the bundle. Two
                        // history entries are written, for the item's creation and for taking the
                        // task, and the task id is then saved on the content.
                        if (content.TaskId == null)
                        {
                            var newTask = TaskManager.NewTask(listId, bundleGuid, user.Id, TaskType.NewTask, content.Id);

                            // A null task means the workflow refused or is not defined. The
                            // history row and content record already written by this call remain.
                            if (newTask == null)
                            {
                                result.Alerts.Add(new Alert("Bu task için yetkiniz yok veya Listenin WorkFlow kaydı tanımlı değil.", NotificationType.Failed));
                                return result;
                            }
                            using (var bso = new MCMS.BOL.TaskHistoryBSO())
                            {
                                bso.InsertTaskHistoryFromTask(newTask, (int)TaskHistoryType.ListItemCreated, null);
                                bso.InsertTaskHistoryFromTask(newTask, (int)TaskHistoryType.TakeTask, null);
                            }

                            content.TaskId = newTask.Id;

                            UpdateContent(content);
                        }
                        else
                        {
                            // An existing task is moved to the new bundle and reloaded after the
                            // update, so the history entry records the saved state.
                            var task = TaskManager.GetTaskById(content.TaskId.Value);
                            task.BundleGuid = bundleGuid;
                            TaskManager.UpdateFromViewModel(task);
                            task = TaskManager.GetTaskById(task.Id);

                            using (var bso = new MCMS.BOL.TaskHistoryBSO())
                            {
                                bso.InsertTaskHistoryFromTask(task, (int)TaskHistoryType.TransitionedToFixTask, null);
                            }
                        }


                        // SCOPE_IDENTITY returns a decimal, so it is converted to int here.
                        result.InsertedId = Convert.ToInt32(insertedId);
                        result.ContentId = content.Id;

                        result.ResultType = ResultType.Success;
                    }
                    catch (Exception ex)
                    {
                        // Both the exception message and, when present, its inner message are
                        // reported, because database errors often carry the useful detail in the
                        // inner exception.
                        result.Alerts.Add(new Alert() { Message = ex.Message, NotificationType = NotificationType.Failed });
                        if (ex.InnerException != null)
                        {
                            result.Alerts.Add(new Alert() { Message = ex.InnerException.Message, NotificationType = NotificationType.Failed });
                        }
                    }
                    finally
                    {
                        // The connection is closed on every exit from the inner block, including
                        // the early returns for missing content or a refused task.
                        sqlconn.Close();
                    }

                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the database block, such as loading the list or its
                // columns, creating the context, or building the command.
                result.Alerts.Add(new Alert() { Message = ex.Message, NotificationType = NotificationType.Failed });
                if (ex.InnerException != null)
                {
                    result.Alerts.Add(new Alert() { Message = ex.InnerException.Message, NotificationType = NotificationType.Failed });
                }
            }

            return result;
        }
    }
}
