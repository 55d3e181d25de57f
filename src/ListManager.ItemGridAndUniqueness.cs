/*
 * Builds paged grid queries over a list's versioned history tables, inserts and approves list
 * items in one call, and checks or generates unique field values. Each list stores its rows in a
 * "<TableName>History" table, and the newest version of a content item is the bundle that holds
 * that item's highest history Id. GetListItemsByListIdFieldNames turns the list's grid columns
 * into SQL fragments and runs one paged query. CheckForUniqueness calls CheckLiveForValue to find
 * a clash, then GenerateUniqueValue, which calls CheckLiveForValue again, to append random digit
 * suffixes until the value is free.
 */
using MCMS.Common;
using MCMS.Common.Result;
using MCMS.Common.Models.DbModels;
using System.Linq;
using System;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Web;
using MCMS.Common.Models.ViewModels;
using System.Collections.Specialized;
using Omu.ValueInjecter;
using System.Collections.Generic;
using System.Transactions;


namespace BLL
{
    public partial class ListManager
    {
        /// <summary>
        /// Returns one page of the newest version of each non-deleted item, with one
        /// Field_&lt;columnId&gt; column per grid column. Rows are numbered by sortBuilder, or by
        /// t1.Id when it is empty, and only those with first &lt; r &lt;= last are kept, so first 0
        /// and last 20 give rows 1 to 20. isLive -1 applies no live filter, 1 keeps live items
        /// only, and any other value keeps items that are not live.
        /// </summary>
        public static DataTable GetListItemsByListIdFieldNames(int listId, Dictionary<string, object> filters, string sortBuilder, int first, int last, int isLive, Guid defaultLanguage)
        {
            var list = GetListById(listId);
            var listColumns = GetListColumnsByListId(listId);
            var listRelations = GetListRelationByListId(listId);
            StringBuilder joinStringColumn = new StringBuilder();
            StringBuilder joinStringNoAlias = new StringBuilder();
            StringBuilder joinString = new StringBuilder();

            StringBuilder joinBuilder = new StringBuilder();

            // The filter text is appended as raw SQL after "AND" in the innermost WHERE clause.
            var filterText = ProcessFilters(list, listColumns, filters);

            // Only grid columns are used, in SortOrder order, so the Field_ columns come out in
            // the order the grid shows them.
            foreach (var listColumn in listColumns.Where(d => d.IsGrid).ToList().OrderBy(d => d.SortOrder))
            {
                // A column with a relation shows the related item's Title instead of its stored
                // value. Its alias is defined in the innermost select, and the two outer selects
                // only carry that alias through.
                var currentRelation = listRelations.FirstOrDefault(f => f.ListColumnId == listColumn.Id);
                if (currentRelation != null)
                {
                    joinStringColumn.Append(",[t" + currentRelation.Id + "].[Title] as Field_" + listColumn.Id);
                    joinString.Append(",Field_" + listColumn.Id);
                    joinStringNoAlias.Append(",Field_" + listColumn.Id);

                    // Each relation gets its own alias t<relationId>. The join takes the related
                    // table's newest bundle per item, keeps only rows whose SiteLanguageId is the
                    // newest SiteLanguageHistory entry matching defaultLanguage, and matches on
                    // the related ContentId stored in this list's column. It is a LEFT JOIN, so an
                    // item with no match still appears, with a null Field_ value.
                    joinBuilder.Append(string.Format(@"
                        LEFT JOIN 
			            (
				            SELECT [{0}History].* FROM [{0}History]
				            INNER JOIN
				            (
					            SELECT BundleGuid FROM [{0}History]
					            INNER JOIN
					            (
						            SELECT Max(Id) As Id,ContentId
						            FROM [{0}History]
						            GROUP BY ContentId
					            ) as MaxMaster ON MaxMaster.Id=[{0}History].Id 
				            ) as MaxBundle ON MaxBundle.BundleGuid=[{0}History].BundleGuid
                            INNER JOIN 
                            (
								SELECT [SiteLanguageHistory].* FROM [SiteLanguageHistory]
								INNER JOIN
								(
									SELECT BundleGuid FROM [SiteLanguageHistory]
									INNER JOIN
									(
										SELECT Max(Id) As Id,ContentId
										FROM [SiteLanguageHistory]
										GROUP BY ContentId
									) as MaxMaster ON MaxMaster.Id=[SiteLanguageHistory].Id 
								) as MaxBundle ON MaxBundle.BundleGuid=[SiteLanguageHistory].BundleGuid
							) as LastSiteLanguageHistory  ON   [{0}History].SiteLanguageId=LastSiteLanguageHistory.ContentId and  LastSiteLanguageHistory.ContentId='{4}'  
			            ) as t{1} ON t{1}.[ContentId]=[{2}History].[{3}] /*AND t{1}.SiteLanguageId=14*/
                    ", currentRelation.RelatedListTableName, currentRelation.Id, list.TableName, currentRelation.ListColumnName, defaultLanguage));

                    // Skips the plain-column branch, so a related column is not also projected as
                    // a raw field.
                    continue;
                }

                // A plain column is read from t1 in the middle select, where the latest-version
                // subquery is available under that alias.
                joinString.Append(",t1.[" + listColumn.FieldName + "] as  Field_" + listColumn.Id);
                joinStringNoAlias.Append(",Field_" + listColumn.Id);
            }

            using (var context = new MCMSContext())
            {
                var connection = context.Database.Connection as SqlConnection;
                var command = new SqlCommand("", connection);

                // The three selects are nested. The inner one picks the newest bundle rows and
                // joins Content for IsLive and IsDeleted. The middle one names the fields and adds
                // row_number. The outer one projects the named fields and cuts the page on r.
                var sql = string.Format(@"
                SELECT ContentId,Id,IsLive,SiteLanguageId {0}
                FROM 
                (
                  SELECT ContentId,Id,IsLive,SiteLanguageId {1},row_number() over (order by " + (string.IsNullOrEmpty(sortBuilder) ? "t1.Id" : sortBuilder) + @") as r
                  FROM
                  (
                        SELECT [{3}History].*, [Content].IsLive {2}
			            FROM [{3}History]
			            INNER JOIN
			            (
				            SELECT BundleGuid FROM [{3}History]
				            INNER JOIN
				            (
					            SELECT Max(Id) As Id,ContentId
					            FROM [{3}History]
					            GROUP BY ContentId
				            ) as MaxMaster ON MaxMaster.Id=[{3}History].Id 
			            ) as MaxBundle ON MaxBundle.BundleGuid=[{3}History].BundleGuid
                        INNER JOIN [Content] On [Content].Id=[{3}History].ContentId
                        " + joinBuilder + @"
                        Where  [Content].IsDeleted=0 " + (isLive == -1 ? "" : isLive == 1 ? " AND [Content].IsLive=1" : " AND [Content].IsLive=0") + (string.IsNullOrEmpty(filterText) ? "" : " AND " + filterText) + @"
                  ) t1     
                ) t
                where r >@first and r <= @last
                ", joinStringNoAlias,
                joinString,
                joinStringColumn,
                list.TableName);


                command.CommandText = sql;

                // The page bounds are the only values sent as parameters. Every other part of the
                // query is built into the SQL text.
                command.Parameters.AddWithValue("first", first);
                command.Parameters.AddWithValue("last", last);


                var adapter = new SqlDataAdapter(command);


                connection.Open();
                var dataTable = new DataTable();
                adapter.Fill(dataTable);
                connection.Close();

                return dataTable;
            }
        }

        /// <summary>
        /// Finds the list by name, inserts the item, and approves it right away with the same
        /// values and user. If approval fails, the result is set to Error, but it keeps the
        /// ContentId and the insert alerts along with the approval alerts. Nothing here undoes the
        /// insert.
        /// </summary>
        public static InsertResult AddAndApproveListItem(string listName, Guid? contentId, Guid siteLanguageId, NameValueCollection values, Guid userId, HttpFileCollectionBase files)
        {
            var insertResult = new InsertResult() { ResultType = ResultType.Error };
            var list = GetListByListName(listName);
            // A missing list, or one with Id 0, returns an error result before any user lookup or
            // insert takes place.
            if (list is null || list.Id == 0)
            {
                insertResult.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Error));
                return insertResult;
            }
            var user = UserManager.GetUserByUserId(userId);
            insertResult = InsertListItem(list.Id, contentId, siteLanguageId, values, user, files);
            if (insertResult.ResultType == ResultType.Success)
            {
                var approveResult = ApproveListItem(list, insertResult.ContentId, siteLanguageId, values, user, null);
                if (approveResult.ResultType == ResultType.Success)
                {
                    insertResult.Alerts.AddRange(approveResult.Alerts);
                    return insertResult;
                }
                else
                {
                    insertResult.ResultType = ResultType.Error;
                    insertResult.Alerts.AddRange(approveResult.Alerts);
                    return insertResult;
                }
            }
            else
            {
                return insertResult;
            }


        }

        /// <summary>
        /// Returns at most five characters, whatever length is requested. Each value from
        /// Random.Next(48, 58) is cast to char, so with the usual exclusive upper bound each
        /// character is an ASCII digit.
        /// </summary>
        private static string RandomString(int length)
        {
            if (length > 5)
            {
                length = 5;
            }
            return new string(Enumerable.Range(0, length).Select(_ => (char)Random.Next(48, 58)).ToArray());
        }

        /// <summary>
        /// Appends "-" and random digits, then checks the result again and recurses while it still
        /// clashes. Each pass lengthens the value. For example, with MaxLength 20, "hello" gives
        /// charLength 14, capped to 5, so "hello-12345". If that clashes, length 11 gives
        /// charLength 8, so "hello-12345-67890". Once no room is left, the value is returned
        /// unchanged, even if it still clashes.
        /// </summary>
        private static string GenerateUniqueValue(int listId, Guid? contentId, Guid siteLanguageId, ListColumnViewModel listColumn, string fieldValue)
        {
            // With no MaxLength, 32 is allowed, but RandomString still caps the suffix at five
            // digits. The -1 reserves room for the hyphen.
            int? charLength = listColumn.MaxLength.HasValue ? listColumn.MaxLength - fieldValue.Length - 1 : 32;
            if (charLength <= 0 || !charLength.HasValue)
            {
                return fieldValue;
            }
            fieldValue = $"{fieldValue}-{RandomString(charLength.Value)}";
            if (CheckLiveForValue(listId, contentId, siteLanguageId, listColumn, fieldValue))
            {
                fieldValue = GenerateUniqueValue(listId, contentId, siteLanguageId, listColumn, fieldValue);
            }
            return fieldValue;
        }

        /// <summary>
        /// Counts rows in the list's own table, not the History table, whose column equals the
        /// value, or is NULL when the value is null. It returns true on any match. When contentId
        /// is given, that item's rows are left out of the count, so an item does not clash with
        /// itself.
        /// </summary>
        private static bool CheckLiveForValue(int listId, Guid? contentId, Guid siteLanguageId, ListColumnViewModel listColumn, string fieldValue)
        {
            var list = GetListById(listId);
            using (var context = new MCMSContext())
            {
                var connection = context.Database.Connection as SqlConnection;
                var command = new SqlCommand("", connection);

                try
                {
                    connection.Open();
                    if (!(fieldValue is null))
                        command.CommandText = "SELECT COUNT(*) FROM  [" + list.TableName + "] WHERE [" + listColumn.FieldName + "]=@p1";
                    else
                        command.CommandText = "SELECT COUNT(*) FROM  [" + list.TableName + "] WHERE [" + listColumn.FieldName + "] IS NULL ";

                    if (contentId.HasValue)
                    {
                        // For a multi-language column, only the same item in the same language is
                        // left out. Its other language rows still count as clashes.
                        if (listColumn.IsMultiLanguage)
                        {
                            command.CommandText += " AND Id Not IN  (SELECT Id FROM [" + list.TableName + "] WHERE  (contentId=@contentId AND siteLanguageId=@sitelanguageId) ) ";
                            command.Parameters.AddWithValue("contentId", contentId);
                            command.Parameters.AddWithValue("sitelanguageId", siteLanguageId);

                        }
                        else
                        {
                            command.CommandText += "  AND Id Not IN  (SELECT Id FROM [" + list.TableName + "] WHERE  (contentId=@contentId) )  ";
                            command.Parameters.AddWithValue("contentId", contentId);
                        }
                    }
                    // Tarih Tipi Kolonlar
                    if (listColumn.Type == (int)FieldTypes.DateTime || listColumn.Type == (int)FieldTypes.MultiDateTime)
                    {
                        DateTime date;
                        if (DateTime.TryParse(fieldValue, out date))
                        {
                            command.Parameters.AddWithValue("p1", date);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("p1", DBNull.Value);
                        }
                    }
                    else if (listColumn.Type == (int)FieldTypes.Decimal)
                    {
                        decimal number;
                        if (decimal.TryParse(fieldValue, out number))
                        {
                            command.Parameters.AddWithValue("p1", number);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("p1", DBNull.Value);
                        }
                    }
                    else if (!(fieldValue is null))
                    {
                        command.Parameters.AddWithValue("p1", fieldValue);
                    }
                    // COUNT(*) returns an int, so the cast holds. The finally block closes the
                    // connection even when the query throws.
                    var count = (int)command.ExecuteScalar();
                    return count != 0;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the value to store, which may be a generated variant of the input. A clash adds
        /// an error alert when the column does not allow generation, when its type is not one of
        /// the five listed, or when the generated value still clashes. The caller must check the
        /// alerts, because a clashing value is still returned.
        /// </summary>
        private static string CheckForUniqueness(int listId, Guid? contentId, Guid siteLanguageId, ListColumnViewModel listColumn, string fieldValue, List<Alert> alerts)
        {
            if (CheckLiveForValue(listId, contentId, siteLanguageId, listColumn, fieldValue))
            {
                if (listColumn.IsUniquification)
                {
                    if (listColumn.Type == (int)ListColumnTypes.Text || listColumn.Type == (int)ListColumnTypes.SeoUrl || listColumn.Type == (int)ListColumnTypes.String || listColumn.Type == (int)ListColumnTypes.Tags || listColumn.Type == (int)ListColumnTypes.Integer)
                    {
                        fieldValue = GenerateUniqueValue(listId, contentId, siteLanguageId, listColumn, fieldValue);
                        // This second check catches the case where GenerateUniqueValue ran out of
                        // length and returned a value that still clashes.
                        if (CheckLiveForValue(listId, contentId, siteLanguageId, listColumn, fieldValue))
                        {
                            alerts.Add(new Alert($"{listColumn.Title} Unique değer üretilemedi", NotificationType.Error));
                        }
                    }
                    else
                    {
                        alerts.Add(new Alert($"{listColumn.Title} kolon tipi için Unique değer üretilemedi.", NotificationType.Error));
                    }
                }
                else
                {
                    alerts.Add(new Alert($"{listColumn.Title} Unique değer olmalı", NotificationType.Error));
                }
            }
            return fieldValue;
        }
    }
}
