/*
 * Approves a list item through its workflow and reads list items and their versions back.
 * ApproveListItem runs the before-approve hook and saves the posted values. It then stamps the
 * item's task with a new bundle GUID, passes that GUID to TakeVersionCopy, and either moves the
 * task to the next workflow stage or, at the last stage, publishes, unpublishes or deletes the
 * live rows and ends the task. Each list has a live table and a table with the same name plus
 * "History", and a bundle GUID marks the History rows for one approval. The other methods read
 * live rows, version rows, stored files and per-language version summaries with raw SQL over the
 * context's connection.
 */
using MCMS.BOL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using MCMS.Common.Runtime.EventChange;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace BLL
{
    public partial class ListManager
    {
        /// <summary>
        /// The result gathers alerts from the before hook, the save, any workflow exception and the
        /// after hook, in that order; ResultType holds the value set by the last step that set one.
        /// If the save is not Valid, the save result itself is returned, so the before-hook alerts
        /// copied into updateResult are not part of that return.
        /// </summary>
        public static UpdateResult ApproveListItem(ListViewModel list, Guid contentId, Guid siteLanguageId, NameValueCollection values, UserViewModel user, HttpFileCollectionBase files)
        {
            var dataChangeExecuter = new DataChangeExecuter();
            // When the hook says not to continue, nothing is saved and the final return hands back
            // only the hook's alerts and result type.
            ApproveBeforeResult approveBeforeResult = dataChangeExecuter.BeforeApprove(list.TableName, values, DataState.Update);
            UpdateResult updateResult = new UpdateResult();
            updateResult.Alerts.AddRange(approveBeforeResult.Alerts);
            updateResult.ResultType = approveBeforeResult.ResultType;

            if (approveBeforeResult.IsContinue)
            {
                // The save happens before any task or workflow change, and its ResultType replaces
                // the one from the hook.
                var saveResult = UpdateListItem(list.Id, contentId, siteLanguageId, values, user, files);

                updateResult.Alerts.AddRange(saveResult.Alerts);
                updateResult.ResultType = saveResult.ResultType;
                updateResult.AffectedRows = saveResult.AffectedRows;

                // Any result other than Valid stops here, so no version copy, task change or
                // publish follows a failed save.
                if (saveResult.ResultType != ResultType.Valid)
                {
                    return saveResult;
                }

                // The content must have an open task: TaskId.Value throws when it is null, and
                // this runs outside the try below, so that exception reaches the caller.
                var content = GetContentById(contentId);
                var task = TaskManager.GetTaskById(content.TaskId.Value);
                // A new GUID for each approval identifies this version; PublishListItem later
                // copies the History rows that carry it into the live table.
                var bundleGuid = Guid.NewGuid();
                task.BundleGuid = bundleGuid;
                // The task is stored with the GUID and read back, so the Approved history entry is
                // built from the stored task.
                TaskManager.UpdateFromViewModel(task);

                //İçeriğe ait görev history olarak loglanacak
                task = TaskManager.GetTaskById(task.Id);
                using (TaskHistoryBSO taskHistoryBSO = new TaskHistoryBSO())
                {
                    taskHistoryBSO.InsertTaskHistoryFromTask(task, (int)TaskActionType.Approved, null);
                }

                //Store has been update version 
                TakeVersionCopy(list.Id, contentId, bundleGuid);

                using (var listWorkflowBSO = new ListWorkflowBSO())
                using (var taskBSO = new TaskBSO())
                {
                    try
                    {

                        // Stages belong to the list and are ranked by Order; the next stage is the
                        // one with the smallest Order above the current one. Example: stages with
                        // orders 1, 2 and 3 and a current order of 2 give the stage with order 3
                        // as next, while a current order of 3 gives none and takes the final-stage
                        // branch.
                        var currentListWorkFlow = listWorkflowBSO.GetListWorkflowById(task.WfId);
                        var nextListWorkflows = listWorkflowBSO.GetList(lw => lw.ListId == list.Id && lw.Order > currentListWorkFlow.Order).OrderBy(lw => lw.Order);
                        //Son aşamaysa
                        var nextListWorkflow = nextListWorkflows.FirstOrDefault();
                        // Last stage: the task type decides whether the live rows are removed or
                        // replaced by this bundle.
                        if (nextListWorkflow == null)
                        {
                            // A transition takes the item off the live table but leaves the
                            // content undeleted.
                            if (task.TaskType == (int)TaskType.Transition)
                            {
                                DeleteListItemFromLive(list.Id, contentId);
                                content.IsLive = false;
                            }
                            else if (task.TaskType == (int)TaskType.Delete)
                            {
                                // A delete task takes the item off the live table and also marks
                                // the content as deleted.
                                DeleteListItemFromLive(list.Id, contentId);
                                content.IsLive = false;
                                content.IsDeleted = true;
                            }
                            else
                            {
                                // Any other task type publishes the bundle; task.BundleGuid holds
                                // the GUID set above, because the task was stored with it and
                                // reloaded.
                                PublishListItem(list.Id, contentId, task.BundleGuid.Value);
                                content.IsLive = true;
                                content.LiveBundleGuid = bundleGuid;
                            }

                            // The finished task is detached from the content before the content is
                            // saved.
                            content.TaskId = null;
                            // InjectFrom copies the properties with matching names from the view
                            // model onto a new Content entity, which is what ContentBSO.Update
                            // takes.
                            var contentForUpdate = new Content();
                            contentForUpdate.InjectFrom(content);
                            using (ContentBSO contentBSO = new ContentBSO())
                            {
                                contentBSO.Update(contentForUpdate);
                            }

                            // The task is marked terminated and stored, then a PublishFinished
                            // entry is written to its history.
                            task.IsTerminated = true;
                            var taskForUpdate = new MCMS.Common.Models.DbModels.Task();
                            taskForUpdate.InjectFrom(task);
                            taskBSO.Update(taskForUpdate);

                            using (TaskHistoryBSO taskHistoryBSO = new TaskHistoryBSO())
                            {
                                taskHistoryBSO.InsertTaskHistoryFromTask(task, (int)TaskActionType.PublishFinished, null);
                            }
                        }
                        else
                        {
                            // Not the last stage: the task moves to the next stage with no bundle
                            // and no assignee, so the next approval stamps a new bundle.
                            task.WfId = nextListWorkflow.Id;
                            task.BundleGuid = null;
                            task.AssignedTo = null;
                            task.AssignedDate = null;

                            var taskForUpdate = new MCMS.Common.Models.DbModels.Task();
                            taskForUpdate.InjectFrom(task);
                            taskBSO.Update(taskForUpdate);
                        }


                    }
                    catch (Exception ex)
                    {
                        // A failure in the workflow step becomes an Error result with the
                        // exception message as an alert; the save, the version copy and the task
                        // changes made before it stay in place.
                        updateResult.ResultType = ResultType.Error;
                        updateResult.Alerts.Add(new Alert(ex.Message, NotificationType.Error));
                    }
                }

                // The after hook runs even when the workflow step failed; its alerts are appended,
                // but it does not change ResultType.
                var afterApproveResult = dataChangeExecuter.AfterApprove(list.TableName, values, contentId, siteLanguageId, DataState.Update);
                updateResult.Alerts.AddRange(afterApproveResult.Alerts);
                return updateResult;
            }
            return updateResult;
        }

        /// <summary>
        /// Replaces every live row of the content with the History rows of one bundle. The column
        /// list comes from the list's column metadata without Id, so the History table must have
        /// each of those fields, and inserted rows do not take the History row's Id. Example:
        /// columns Id, Title and Body give the list "Title,Body". The insert filters on BundleGuid
        /// only, so every language row stored under that bundle is published.
        /// </summary>
        public static void PublishListItem(int listId, Guid contentId, Guid bundleGuid)
        {
            using (var context = new MCMSContext())
            {
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);

                try
                {
                    sqlConnection.Open();

                    var list = GetListById(listId);
                    var listColumns = GetListColumnsByListId(listId);
                    var columns = listColumns.Where(l => l.FieldName != "Id").Select(l => l.FieldName).ToArray();
                    string columnsStr = string.Join(",", columns);

                    // The delete runs first, so the insert below cannot leave two live copies of
                    // the same content.
                    cmd.CommandText = "DELETE FROM [" + list.TableName + "] WHERE ContentId=@ContentId";
                    cmd.Parameters.AddWithValue("ContentId", contentId);
                    cmd.ExecuteNonQuery();


                    cmd.CommandText = "INSERT INTO [" + list.TableName + "] (" + columnsStr + ") SELECT " + columnsStr + " FROM [" + list.TableName + "History] WHERE BundleGuid=@bundleGuid";
                    // The command is reused, so the ContentId parameter is removed and the insert
                    // sends only its own parameter.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("bundleGuid", bundleGuid);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    // The connection is closed even when a statement throws; the context is
                    // disposed after that.
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// Removes every live row of the content, for all site languages, because the filter is on
        /// ContentId only.
        /// </summary>
        public static void DeleteListItemFromLive(int listId, Guid contentId)
        {
            using (var context = new MCMSContext())
            {
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                try
                {
                    sqlConnection.Open();
                    var list = GetListById(listId);
                    cmd.CommandText = "DELETE FROM [" + list.TableName + "] WHERE ContentId=@ContentId";
                    cmd.Parameters.AddWithValue("ContentId", contentId);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// Reads one row of the live table by its Id into column-name and value pairs.
        /// DBNull.ToString gives an empty string, so empty columns come back as "" here, while the
        /// History readers below give null. No matching row gives an empty collection.
        /// </summary>
        public static NameValueCollection GetListItem(int listId, int listItemId)
        {
            using (var context = new MCMSContext())
            {
                NameValueCollection datas = new NameValueCollection();
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                cmd.CommandText = "SELECT * FROM  " + list.TableName + " WHERE Id=@listItemId ";
                cmd.Parameters.AddWithValue("listItemId", listItemId);
                sqlConnection.Open();
                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        datas.Add(reader.GetName(i), reader[i].ToString());

                    }
                }
                reader.Close();
                sqlConnection.Close();
                return datas;
            }
        }

        public static List<ListItemHistoryViewModel> GetListItemHistory(int listId, Guid contentId)
        {
            var list = GetListById(listId);
            
            using (var context = new MCMSContext())
            {
                var result= context.Database.SqlQuery<ListItemHistoryViewModel>(
                                                @"
                                                    SELECT ListWorkFlow.Title as ListWorkFlowTitle,[" + list.TableName + @"History].Title as ListItemTitle,[User].Title as UserName
                                                            ,TaskHistory.CreateDate,TaskHistory.ActionType,TaskHistory.BundleGuid
                                                    FROM TaskHistory 
                                                    INNER JOIN [" + list.TableName + @"History] On TaskHistory.BundleGuid=[" + list.TableName + @"History].BundleGuid
                                                    INNER JOIN Task On TaskHistory.TaskId=Task.Id
                                                    INNER JOIN [User] On TaskHistory.CreateBy=[User].ContentId
                                                    INNER JOIN ListWorkFlow On ListWorkFlow.Id=TaskHistory.WfId
                                                    Where Task.ContentId=@p0
                                                    ORDER BY TaskHistory.CreateDate 
                                                ", contentId).ToList();
                return result;
            }
        }

        /// <summary>
        /// Returns one stored field of a version row, selected by the History row's Id; the field
        /// name comes from the list column metadata. First throws when listItemColumnId is not a
        /// column of this list.
        /// </summary>
        public static byte[] GetListItemFile(int listId, int listItemVersionId, int listItemColumnId)
        {
            byte[] result = null;
            var list = GetListById(listId);
            var listColumn = GetListColumnsByListId(listId).First(l => l.Id == listItemColumnId);
            using (MCMSContext context = new MCMSContext())
            {
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                cmd.CommandText = @"
SELECT [" + listColumn.FieldName + @"]
FROM [" + list.TableName + @"History] 
Where Id=@p0
                        ";
                cmd.Parameters.AddWithValue("p0", listItemVersionId);

                sqlConnection.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // Expects a binary column; a version without a stored file gives null, as no
                    // matching version row does.
                    result = reader[0] == DBNull.Value ? null : (byte[])reader[0];
                }
                reader.Close();
                sqlConnection.Close();
                return result;
            }
        }

        /// <summary>
        /// Returns the newest version row for one content and language, where the highest History
        /// Id counts as newest. DBNull values become null, and no row gives an empty collection.
        /// </summary>
        public static NameValueCollection GetListItemByListIdContentIdSitelanguageId(int listId, Guid contentId, Guid siteLanguageId)
        {
            using (var context=new MCMSContext())
            {
                NameValueCollection datas = new NameValueCollection();
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                cmd.CommandText = "SELECT TOP 1 * FROM  [" + list.TableName + "History] WHERE ContentId=@contentId And SiteLanguageId=@siteLanguageId Order By Id DESC";
                cmd.Parameters.AddWithValue("contentId", contentId);
                cmd.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                sqlConnection.Open();
                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        datas.Add(reader.GetName(i), reader[i] == DBNull.Value ? null : reader[i].ToString());
                    }
                }
                sqlConnection.Close();
                return datas;
            }
        }

        /// <summary>
        /// Returns the version row of one content and language that belongs to the given bundle.
        /// The bundle GUID is sent as a string parameter, and TOP 1 has no ORDER BY, so when
        /// several rows match, any one of them may come back.
        /// </summary>
        public static NameValueCollection GetListItemByListIdContentIdSitelanguageIdBundleGuid(int listId, Guid contentId, Guid siteLanguageId,string bundleGuid)
        {
            using (var context = new MCMSContext())
            {
                NameValueCollection datas = new NameValueCollection();
                var list = GetListById(listId);
                var listColumns = GetListColumnsByListId(listId);
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                cmd.CommandText = "SELECT TOP 1 * FROM  [" + list.TableName + "History] WHERE ContentId=@contentId And SiteLanguageId=@siteLanguageId And BundleGuid=@BundleGuid";
                cmd.Parameters.AddWithValue("contentId", contentId);
                cmd.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                cmd.Parameters.AddWithValue("BundleGuid", bundleGuid);
                sqlConnection.Open();
                var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        datas.Add(reader.GetName(i), reader[i] == DBNull.Value ? null : reader[i].ToString());
                    }
                }
                sqlConnection.Close();
                return datas;
            }
        }

        /// <summary>
        /// Returns every column of the newest version row of the content across all languages, as a
        /// DataTable with zero rows when the content has no versions.
        /// </summary>
        public static DataTable GetLastListItemVersionByListIdContentId(int listId, Guid contentId)
        {
            using (var context = new MCMSContext())
            {
                var list = GetListById(listId);
                var sqlConnection = context.Database.Connection as SqlConnection;
                SqlCommand cmd = new SqlCommand("", sqlConnection);
                cmd.CommandText = @"
                    Select TOP 1 * from [" + list.TableName + @"History]
                    Where ContentId=@ContentId Order By Id DESC
                    ";
                cmd.Parameters.AddWithValue("ContentId", contentId);
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                sqlConnection.Open();
                DataTable result = new DataTable();
                sda.Fill(result);
                sqlConnection.Close();
                return result;
            }
        }

        /// <summary>
        /// Lists one row per language for the content's latest bundle, then aligns the rows with
        /// the active site languages. The subquery takes the bundle of the highest History Id for
        /// the content, and the outer query returns all language rows of that bundle.
        /// </summary>
        public static List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListIdContentId(int listId,Guid contentId)
        {
            var list = GetListById(listId);

            List<ListVersionSiteLanguageViewModel> result = null;
            using (MCMSContext context = new MCMSContext())
            {
                result = context.Database.SqlQuery<ListVersionSiteLanguageViewModel>(@"
                                                SELECT ContentId,SiteLanguageId as SiteLanguageContentId,Title,[" + list.TableName + @"History].BundleGuid 
                                                FROM [" + list.TableName + @"History] 
										                INNER JOIN 
										                (
										                SELECT TOP 1 BundleGuid
										                FROM [" + list.TableName + @"History] 
										                WHERE ContentId=@p0
										                ORDER By Id DESC
										                ) t on t.BundleGuid=[" + list.TableName + @"History] .BundleGuid
                                                ", contentId).ToList();
            }


            // Example: active languages A and B and a latest bundle with a row for A only give A's
            // row with its slug, plus a placeholder for B with ContentId null. Rows for languages
            // that are not active stay in the result unchanged.
            var activeSiteLanguages = SiteManager.GetActiveSiteLanguages();
            foreach (var siteLanguage in activeSiteLanguages)
            {
                if (result.Any(l => l.SiteLanguageContentId == siteLanguage.ContentId))
                {
                    var listVersionSiteLanguage = result.First(l => l.SiteLanguageContentId == siteLanguage.ContentId);
                    // An empty slug is shown as a fixed label on rows that exist; the placeholders
                    // below keep the raw slug.
                    listVersionSiteLanguage.SiteLanguageSlug = string.IsNullOrEmpty(siteLanguage.Slug) ? "Kök" : siteLanguage.Slug;
                    listVersionSiteLanguage.Name = "";
                }
                else
                {
                    result.Add(new ListVersionSiteLanguageViewModel
                    {
                        SiteLanguageContentId = siteLanguage.ContentId,
                        ContentId = null,
                        SiteLanguageSlug = siteLanguage.Slug,
                        Name = ""
                    });
                }
            }

            return result;
        }

    }
}
