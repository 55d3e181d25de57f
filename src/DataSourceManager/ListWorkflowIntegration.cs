/*
 * Carries out delete, update and insert requests described by a JSonObject on a list table by
 * handing each item to ListManager. Delete and Update first build a new JSonObject that selects
 * ContentId (and for Update also Title and SiteLanguageId) from the main table with the caller's
 * filters. They run it through SqlGenerator and DataSourceManager.ToDataTable and map the rows
 * onto DataTableModel. Column values are resolved with ToValue, reduced to bare names by
 * GetColumnName and given audit fields by UpdateCollection. Errors inside each operation are
 * caught and reported in the returned OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using DbExtensions;
using MCMS.Common.Extension;
using MCMS.Common;
using MCMS.Common.Exceptions;
using System.Text.RegularExpressions;
using System.Globalization;

namespace BLL.DataSourceManager
{
    public class ListWorkflowIntegration
    {
        /// <summary>
        /// Suffix that GetTableName appends for a non-live table name, unless the name already
        /// contains it.
        /// </summary>
        private const string TableExtensionName = "History";

        /// <summary>
        /// Matches anything but ASCII letters, digits, underscore, space and hyphen, so brackets
        /// and dots count as invalid; it strips column names and rejects table names.
        /// </summary>
        private static readonly Regex InvalidNameCharacters = new Regex("[^a-zA-Z0-9_ -]");

        /// <summary>
        /// Deletes each item that matches the caller's filters, one at a time, and stops at the
        /// first failure. Entity counts the deletions before the stop: a failure on the third row
        /// leaves 2, with SaveException and that item's alerts.
        /// </summary>
        public MCMS.Common.Result.OperationResult Delete(JSonObject jSonObject, NameValueCollection conditionParamsAndValues)
        {
            var result = new MCMS.Common.Result.OperationResult(ResultCode.Success);
            try
            {
                var mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.Inner); //inner list olarak çekilmiştir
                // With no inner-joined list there is no table to act on, so the result reports
                // Exception without an alert and without setting Entity.
                if (mainList == null)
                {
                    result.ResultCode = ResultCode.Exception; //! Json db ye uygun hazırlanmamıştır
                    return result;
                }
                var tableName = GetTableName(mainList.Name, true);

                JSonObject prepareJson = new JSonObject();
                // Only ContentId is selected, so each row names one item to delete.
                prepareJson.Columns.Add(new Column(tableName + ".ContentId", ("ContentId")));
                prepareJson.Filters.AddRange(jSonObject.Filters);
                prepareJson.Lists.Add(new List(tableName));

                SqlGenerator sqlGenerator = new SqlGenerator();
                var generatorResult = sqlGenerator.GetSql(prepareJson, conditionParamsAndValues);
                var sqlParam = (SqlParam)generatorResult.Entity;
                var dataTable = DataSourceManager.ToDataTable(sqlParam);
                var parsedResult = dataTable.ToCollection<DataTableModel>();
                string userId = jSonObject.User.ToValue(conditionParamsAndValues);
                // A missing or "null" user falls back to the guest user. A user value that is not
                // a GUID makes Guid.Parse throw, and the catch turns that into SaveException.
                if (userId.IsNull())
                    userId = SettingContext.Current.GuestUserId.ToString();

                // ListManager receives the bare name, so the brackets added by GetTableName are
                // removed here.
                tableName = tableName.Replace("[", "").Replace("]", "");

                int affectedRows = 0;
                foreach (var model in parsedResult)
                {
                    var singleResult = ListManager.DeleteAndApproveListItem(tableName, model.ContentId, Guid.Parse(userId));
                    if (singleResult.ResultType != ResultType.Success)
                    {
                        result.Alerts.AddRange(singleResult.Alerts);
                        result.ResultCode = ResultCode.SaveException;
                        break;
                    }
                    affectedRows++;
                }
                result.Entity = affectedRows;
            }
            catch (Exception ex)
            {
                result.Alerts.Add(new Alert(ex.FullExceptionMessage(), NotificationType.Error));
                result.ResultCode = ResultCode.SaveException;
            }

            return result;
        }

        /// <summary>
        /// Applies the caller's column values to every matching item. Unlike Delete, a failing item
        /// does not stop the loop: alerts accumulate, ResultCode becomes SaveException and Entity
        /// counts only the successful updates.
        /// </summary>
        public MCMS.Common.Result.OperationResult Update(MCMS.Common.Models.ViewModels.JSonObject jSonObject, System.Collections.Specialized.NameValueCollection conditionParamsAndValues)
        {
            var result = new MCMS.Common.Result.OperationResult(ResultCode.Success);
            try
            {
                var mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.Inner); //inner list olarak çekilmiştir
                if (mainList == null)
                {
                    result.ResultCode = ResultCode.Exception; //! Json db ye uygun hazırlanmamıştır
                    return result;
                }
                var tableName = GetTableName(mainList.Name, true);

                // A caller-supplied SiteLanguageId column overrides each row's own language for
                // the whole update.
                var siteLanguage = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "SiteLanguageId");
                JSonObject prepareJson = new JSonObject();
                prepareJson.Columns.Add(new Column(tableName + ".ContentId", ("ContentId")));
                prepareJson.Columns.Add(new Column(tableName + ".Title", ("Title")));
                // Title and SiteLanguageId are read so that each item can keep its current values
                // when the caller does not supply them.
                prepareJson.Columns.Add(new Column(tableName + ".SiteLanguageId", ("SiteLanguageId")));

                prepareJson.Filters.AddRange(jSonObject.Filters);
                prepareJson.Lists.Add(new List(tableName));

                SqlGenerator sqlGenerator = new SqlGenerator();
                var generatorResult = sqlGenerator.GetSql(prepareJson, conditionParamsAndValues);
                var sqlParam = (SqlParam)generatorResult.Entity;
                var dataTable = DataSourceManager.ToDataTable(sqlParam);
                var parsedResult = dataTable.ToCollection<DataTableModel>();

                Guid siteLanguageId = Guid.Empty;
                // An absent language, or one that resolves to null, leaves Guid.Empty, which the
                // loop reads as "use the row's own language".
                if (siteLanguage != null && siteLanguage.Value.ToValue(conditionParamsAndValues).IsNotNull())
                    siteLanguageId = Guid.Parse(siteLanguage.Value.ToValue(conditionParamsAndValues));

                string userId = jSonObject.User.ToValue(conditionParamsAndValues);
                if (userId.IsNull())
                    userId = SettingContext.Current.GuestUserId.ToString();

                string itemFile;
                if(jSonObject.Files!=null)
                {
                    // Each file is appended to the caller's own Columns list, which changes the
                    // caller's object. The file names then pass through the column loop below like
                    // any other column.
                    foreach (var file in jSonObject.Files)
                    {
                        itemFile = file.ToString();
                        jSonObject.Columns.Add(new Column(itemFile, null));
                    }
                }
               

                NameValueCollection conditionCollection = new NameValueCollection();
                foreach (var column in jSonObject.Columns)
                {
                    string parsedColumnName = GetColumnName(column.Name);
                    // ContentId and SiteLanguageId go to ListManager as separate arguments, so
                    // they are kept out of the collection. Columns whose value resolves to null
                    // are not sent.
                    if (parsedColumnName == "SiteLanguageId" || parsedColumnName == "ContentId")
                        continue;


                    var value = column.Value.ToValue(conditionParamsAndValues);
                    if (value == null)
                        continue;

                    conditionCollection.Add(parsedColumnName, value);
                }

                // Adds UpdateDate and UpdatedBy unless the caller supplied them; the creation
                // fields are left alone.
                conditionCollection = UpdateCollection(conditionCollection, Guid.Parse(userId), false);

                tableName = tableName.Replace("[", "").Replace("]", "");

                if (InvalidNameCharacters.IsMatch(tableName))
                    throw new McmsException("Liste adında geçersiz karakterler mevcut");

             
                int affectedRows = 0;
                // hasTitle is fixed before the loop. When it is false, the shared collection's
                // Title is overwritten with each row's own title, so every item keeps its title.
                var hasTitle = conditionCollection["Title"] != null;
                foreach (var model in parsedResult)
                {
                    // Example: with no SiteLanguageId column, a row in language A is updated in A;
                    // with one that resolves to B, every row is updated in B.
                    var itemLanguageId = siteLanguageId == Guid.Empty ? model.SiteLanguageId : siteLanguageId;
                    if (!hasTitle)
                        conditionCollection["Title"] = model.Title;

                    var singleResult = ListManager.UpdateAndApproveListItem(tableName, model.ContentId, itemLanguageId, conditionCollection, Guid.Parse(userId), jSonObject.Files);
                    if (singleResult.ResultType != ResultType.Success)
                    {
                        result.Alerts.AddRange(singleResult.Alerts);
                        result.ResultCode = ResultCode.SaveException;
                    }
                    else
                    {
                        affectedRows++;
                    }
                }
                result.Entity = affectedRows;
            }
            catch (Exception ex)
            {
                result.Alerts.Add(new Alert(ex.FullExceptionMessage(), NotificationType.Error));
                result.ResultCode = ResultCode.SaveException;
            }

            return result;
        }

        /// <summary>
        /// Adds one item built from the caller's columns. The result starts as Exception and
        /// becomes Success only when ListManager succeeds; Entity is then a collection holding the
        /// new ContentId and InsertId.
        /// </summary>
        public MCMS.Common.Result.OperationResult Insert(MCMS.Common.Models.ViewModels.JSonObject jSonObject, System.Collections.Specialized.NameValueCollection conditionParamsAndValues)
        {
            var result = new MCMS.Common.Result.OperationResult(ResultCode.Exception);

            try
            {
                var mainList = jSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.Inner); //inner list olarak çekilmiştir
                if (mainList == null)
                {
                    result.ResultCode = ResultCode.Exception; //! Json db ye uygun hazırlanmamıştır
                    return result;
                }

                var tableName = GetTableName(mainList.Name, true);

                var siteLanguage = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "SiteLanguageId");
                var contentIdInfo = jSonObject.Columns.FirstOrDefault(i => GetColumnName(i.Name) == "ContentId");

                Guid siteLanguageId = Guid.Empty;
                // Three cases: no SiteLanguageId column uses the site default, a column that
                // resolves to null leaves Guid.Empty, and otherwise the value must parse as a
                // GUID.
                if (siteLanguage == null)
                    siteLanguageId = SettingContext.Current.DefaultSiteLanguageId;
                else if (siteLanguage.Value.ToValue(conditionParamsAndValues).IsNotNull())
                    siteLanguageId = Guid.Parse(siteLanguage.Value.ToValue(conditionParamsAndValues));

                string userId = jSonObject.User.ToValue(conditionParamsAndValues);
                if (userId.IsNull())
                    userId = SettingContext.Current.GuestUserId.ToString();
                Guid? contentId = null;
                // ContentId is optional; null is passed when it is absent or resolves to null.
                if (contentIdInfo != null && contentIdInfo.Value.ToValue(conditionParamsAndValues).IsNotNull())
                    contentId = Guid.Parse(contentIdInfo.Value.ToValue(conditionParamsAndValues));
                string itemFile;
                if (jSonObject.Files != null)
                {
                    foreach (var file in jSonObject.Files)
                    {
                        itemFile = file.ToString();
                        jSonObject.Columns.Add(new Column(itemFile, null));
                    }
                }


                NameValueCollection conditionCollection = new NameValueCollection();
                string parsedColumnName;
                foreach (var column in jSonObject.Columns)
                {
                    parsedColumnName = GetColumnName(column.Name);
                    // Same filtering as Update: key columns and null values stay out of the
                    // collection.
                    if (parsedColumnName =="SiteLanguageId" || parsedColumnName =="ContentId")
                        continue;


                    var value = column.Value.ToValue(conditionParamsAndValues);
                    if (value == null)
                        continue;

                    conditionCollection.Add(parsedColumnName, value);
                }


                tableName = tableName.Replace("[", "").Replace("]", "");

                // Adds CreateDate, CreatedBy, UpdateDate and UpdatedBy where they are missing, all
                // from the same user and the current local time.
                conditionCollection = UpdateCollection(conditionCollection, Guid.Parse(userId), true);

                
                var workflowResult = ListManager.AddAndApproveListItem(tableName, contentId, siteLanguageId, conditionCollection , Guid.Parse(userId), jSonObject.Files);
                if (workflowResult.ResultType == ResultType.Success)
                {
                    NameValueCollection collection = new NameValueCollection();
                    collection.Add("ContentId", workflowResult.ContentId.ToString());
                    // InsertedId is formatted with the invariant culture so that the text does not
                    // depend on the server's locale.
                    collection.Add("InsertId", workflowResult.InsertedId.ToString(CultureInfo.InvariantCulture));
                    result.Entity = collection;
                    result.ResultCode = ResultCode.Success;
                }
                else
                {
                    result.ResultCode = ResultCode.SaveException;
                    result.Alerts.AddRange(workflowResult.Alerts);
                }    

            }
            catch (Exception ex)
            {
                result.Alerts.Add(new Alert(ex.FullExceptionMessage(), NotificationType.Error));
                result.ResultCode = ResultCode.SaveException;
                // Text is set only on this exception path.
                result.Text = "Insert işleminde hata oluştu";
            }

            return result;
        }

        /// <summary>
        /// Fills audit fields only where the key is absent, because the NameValueCollection indexer
        /// returns null for a missing key, so values the caller supplied are kept. Timestamps are
        /// local time in day.month.year hours:minutes:seconds form. The same collection is modified
        /// and returned.
        /// </summary>
        private NameValueCollection UpdateCollection(NameValueCollection conditionCollection , Guid userId , bool isCreate)
        {
            if (isCreate)
            {
                if (conditionCollection["CreateDate"] == null)
                    conditionCollection.Add("CreateDate", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                if (conditionCollection["CreatedBy"] == null)
                    conditionCollection.Add("CreatedBy", userId.ToString());
            }

            if (conditionCollection["UpdateDate"] == null)
                conditionCollection.Add("UpdateDate", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));

            if (conditionCollection["UpdatedBy"] == null)
                conditionCollection.Add("UpdatedBy", userId.ToString());

            return conditionCollection;
        }

        /// <summary>
        /// Keeps the part after the first dot and removes every invalid character, brackets
        /// included. Examples: "t.[Title]" and "t.Title" both give "Title", and "a.b.c" gives "bc".
        /// A name with no dot, or with the dot first, is only stripped, so ".Id" gives "Id". The
        /// "SiteLanguageId" and "ContentId" comparisons work on this result.
        /// </summary>
        private static string GetColumnName(string columnFullName)
        {
            var indexOfDot = columnFullName.IndexOf('.');
            if (indexOfDot <= 0)
                return InvalidNameCharacters.Replace(columnFullName, "");

            string result = columnFullName.Substring(indexOfDot + 1, columnFullName.Length - 1 - indexOfDot);
            if (!result.Contains("[") || !result.Contains("]"))
                result = "[" + result + "]";

            result = InvalidNameCharacters.Replace(result, "");

            return result;
        }

        /// <summary>
        /// Takes the part before the first dot, or the whole name, throws if any invalid character
        /// remains, then wraps the name in brackets. Example: "Products.Title" gives "[Products]",
        /// while "[Products].Title" throws because brackets are invalid. With isLiveSite false,
        /// brackets and spaces are trimmed first and "History" is appended unless already
        /// contained, so "Products" becomes "[ProductsHistory]".
        /// </summary>
        private string GetTableName(string columnFullName, bool isLiveSite)
        {
            var indexOfDot = columnFullName.IndexOf('.');
            if (indexOfDot <= 0)
                indexOfDot = columnFullName.Length;

            string result = columnFullName.Substring(0, indexOfDot);
            if (!isLiveSite)
            {
                result = result.Trim(']', '[', ' ');
                if (!result.Contains(TableExtensionName))
                    result = result + TableExtensionName;
            }

            if (InvalidNameCharacters.IsMatch(result))
                throw new McmsException("Liste adında geçersiz karakterler mevcut");

            if (!result.Contains("[") || !result.Contains("]"))
                result = "[" + result + "]";
            return result;
        }
    }

    /// <summary>
    /// Row shape for the lookups in Delete and Update; its property names match the column aliases
    /// those queries select.
    /// </summary>
    public class DataTableModel
    {
        public Guid ContentId { get; set; }
        public Guid SiteLanguageId { get; set; }
        public string Title { get; set; }
    }
}
