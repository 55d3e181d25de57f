/*
 * Implements list-item workflow operations: deleting one site-language row from a history bundle,
 * deleting or unpublishing an item through its workflow, rejecting an item back one workflow step,
 * and reading site-language and permission data. Each changing operation first asks TaskManager
 * for the caller's task status on the item and returns a Fail alert unless it is the one that
 * operation expects. Versions are grouped by a BundleGuid: a new Guid is generated, rows go into
 * the list's "<TableName>History" table under it (TakeVersionCopy or TakeOldVersionCopy), and the
 * task records that Guid. Workflow steps move by changing the task's WfId and writing TaskHistory
 * entries, and outcomes are reported through an UpdateResult whose ResultType stays Giriş until
 * success.
 */
using MCMS.BOL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Hosting;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using System.Web.Configuration;

namespace BLL {

    public partial class ListManager {

        public static List<ListVersionSiteLanguageViewModel> GetListHistorySiteLanguagesByListIdBundleGuid(int listId, string bundleGuid) {
            var list = GetListById(listId);
            using (var dbContext = new MCMSContext()) {
                var siteLanguages = dbContext.Database.SqlQuery<ListVersionSiteLanguageViewModel>(@"
                                                SELECT ContentId,SiteLanguageId as SiteLanguageContentId 
                                                FROM [" + list.TableName + @"History] 
												Where BundleGuid=@p0
                                                ", bundleGuid).ToList();
                var activeSiteLanguages = SiteManager.GetActiveSiteLanguages();
                // First picks a single match, so if two history rows share one language only the
                // first gets the slug.
                foreach (var siteLanguage in activeSiteLanguages) {
                    if (siteLanguages.Any(l => l.SiteLanguageContentId == siteLanguage.ContentId)) {
                        var listVersionSiteLanguage = siteLanguages.First(l => l.SiteLanguageContentId == siteLanguage.ContentId);
                        // A null or empty slug is replaced by the fixed label "Kök", so every
                        // matched row gets a non-empty label.
                        listVersionSiteLanguage.SiteLanguageSlug = string.IsNullOrEmpty(siteLanguage.Slug) ? "Kök" : siteLanguage.Slug;
                        listVersionSiteLanguage.SiteLanguageContentId = siteLanguage.ContentId;
                        listVersionSiteLanguage.Name = "";
                    }
                }
                return siteLanguages;

            }
        }
        /// <summary>
        /// Builds one placeholder row per active site language, with no content, title or bundle
        /// set, only the language's ContentId and slug.
        /// </summary>
        public static List<ListVersionSiteLanguageViewModel> GetListVersionSiteLanguagesByListId(int listId) {
            using (var siteLanguageBso = new SiteLanguageBSO()) {
                // ToList materialises the active languages before the projection, so the Select
                // runs in memory on the loaded objects.
                var list =
                    siteLanguageBso.GetAllActive().ToList()
                        .Select(
                            s =>
                                new ListVersionSiteLanguageViewModel() {
                                    SiteLanguageContentId = s.ContentId,
                                    ContentId = null,
                                    Name = "",
                                    SiteLanguageSlug = s.Slug,
                                    Title = null,
                                    BundleGuid = null
                                }).ToList();

                return list;
            }
        }

        /// <summary>
        /// Removes one site language's row of a content item from a new history bundle. The caller
        /// must hold the item's task (status Assigned); the method snapshots the item into a new
        /// bundle with TakeVersionCopy, stores that bundle on the task, logs history type 16, and
        /// then deletes the row for the given language and that bundle from the history table.
        /// </summary>
        public static UpdateResult DeleteListItemSiteLanguage(int listId, Guid contentId,Guid siteLanguageId, Guid userId) {
            var result = new UpdateResult();
            result.ResultType = ResultType.Giriş;
            // Any status other than Assigned falls to the else branch, which returns a Fail alert
            // with ResultType still Giriş.
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);
            if (taskStatus == ListItemTaskStatus.Assigned) {
                try {
                    var contentViewModel = GetContentById(contentId);
                    // TaskId.Value throws when the content has no task; the outer catch turns that
                    // into a Fail alert.
                    var taskViewModel = TaskManager.GetTaskById(contentViewModel.TaskId.Value);
                    var bundleGuid = Guid.NewGuid();
                    // The snapshot is written under bundleGuid first; only then is the task
                    // pointed at that bundle and saved.
                    TakeVersionCopy(listId, contentId, bundleGuid);
                    taskViewModel.BundleGuid = bundleGuid;
                    TaskManager.UpdateFromViewModel(taskViewModel);
                    // Reloaded so the history entry and the DELETE below use the task as stored,
                    // including its saved BundleGuid.
                    taskViewModel = TaskManager.GetTaskById(taskViewModel.Id);
                    using (var taskHistoryBso = new TaskHistoryBSO()) {
                        taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel, 16);
                    }
                    using (var dbContext = new MCMSContext()) {
                        var list = GetListById(listId);
                        var columns = GetListColumnsByListId(listId);
                        // The context's own connection is reused for a raw ADO.NET command; it is
                        // opened explicitly below and closed in finally.
                        var con = (SqlConnection)dbContext.Database.Connection;
                        var cmd = new SqlCommand("", con);
                        var updateCommandColumns = new StringBuilder();
                        // The statement is built in pieces: the target table here, then the WHERE
                        // clause and the row count query below.
                        cmd.CommandText = "DELETE FROM " + " [" + list.TableName + "History] " + " ";
                        if (result.Alerts.Any()) {
                            return result;
                        }
                        // SELECT @@ROWCOUNT runs after the DELETE in the same batch, so
                        // ExecuteScalar returns the number of rows deleted, e.g. 1 when that
                        // language's row existed in the bundle and 0 when it did not.
                        cmd.CommandText = $@"{cmd.CommandText} {updateCommandColumns} WHERE ContentId=@contentId AND SiteLanguageId=@siteLanguageId AND BundleGuid=@bundleGuid SELECT @@ROWCOUNT";
                        cmd.Parameters.AddWithValue("contentId", contentId);
                        cmd.Parameters.AddWithValue("siteLanguageId", siteLanguageId);
                        cmd.Parameters.AddWithValue("bundleGuid", taskViewModel.BundleGuid);
                        try {
                            con.Open();
                            var affectedRow = cmd.ExecuteScalar();
                            // A count of zero still sets ResultType to Başarılı; callers must read
                            // AffectedRows to know whether anything was removed.
                            result.AffectedRows = (int)affectedRow;
                            result.ResultType = ResultType.Başarılı;
                        } catch (Exception exception) {
                            result.Alerts.Add(
                                new Alert() {
                                    Message = exception.Message,
                                    NotificationType = NotificationType.Fail
                                });
                            // The inner exception's message is added as a second alert so its
                            // detail is not lost.
                            if (exception.InnerException != null)
                                result.Alerts.Add(
                                    new Alert() {
                                        Message = exception.InnerException.Message,
                                        NotificationType = NotificationType.Fail
                                    });
                        } finally {
                            con.Close();
                        }
                    }

                } catch (Exception e) {
                    // Failures before the delete land here: loading content or task, taking the
                    // copy, or logging history. Steps already done, such as the saved BundleGuid,
                    // are left as they are.
                    result.Alerts.Add(
                        new Alert() {
                            Message = e.Message,
                            NotificationType = NotificationType.Fail
                        });
                    if (e.InnerException != null)
                        result.Alerts.Add(
                            new Alert() {
                                Message = e.InnerException.Message,
                                NotificationType = NotificationType.Fail
                            });
                }
            } else {
                result.Alerts.Add(
                    new Alert("Üzerinize almadığınız bir kaydı silemezsiniz.",
                        NotificationType.Fail));
            }
            return result;
        }

        /// <summary>
        /// Shared core of DeleteListItem and UnPublishListItem. It starts a new workflow task of
        /// the given type for an item nobody is working on, snapshots the item, and then either
        /// finishes the removal at once or hands the task to the next workflow step. It proceeds
        /// only when the status is FreeToStart and the content has no task; otherwise it returns a
        /// Fail alert before any write.
        /// </summary>
        private static UpdateResult DeleteOrUnpublishListItem(int listId, Guid contentId, Guid userId, TaskType taskType) {
            var result = new UpdateResult();
            result.ResultType = ResultType.Giriş;
            var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);
            if (taskStatus != ListItemTaskStatus.FreeToStart) {
                result.Alerts.Add(new Alert("İş akışında gerekli aşamada değilsiniz. Şu anda bu içerik üzerinde işlem yapmanız mümkün olmayacak.", NotificationType.Fail));
                return result;
            }
            var contentViewModel = GetContentById(contentId);
            // An existing task blocks a new one. A task of another type gets one message and a
            // task of the same type gets another; both return before anything is changed.
            if (contentViewModel.TaskId != null) {
                var approveTask = TaskManager.GetTaskById(contentViewModel.TaskId.Value);
                if (approveTask.TaskType != (int)taskType) {
                    result.Alerts.Add(new Alert("Başka bir amaçla başlatılan workflow içinde yayından kaldırma işlemi yapamazsınız", NotificationType.Fail));
                    return result;
                }
                result.Alerts.Add(new Alert("Kaydı üzerinize alıp onaylayarak yayından kaldırmalısınız.", NotificationType.Fail));
                return result;
            }
            var bundleGuid = Guid.NewGuid();
            // The same bundleGuid is passed here and later to TakeVersionCopy. A null task stops
            // the method before any history or content write.
            var taskViewModel = TaskManager.NewTask(listId, bundleGuid, userId, taskType, contentId);
            if (taskViewModel == null) {
                result.Alerts.Add(new Alert("Yeni task yaratılamadı.", NotificationType.Fail));
                return result;
            }
            using (var taskHistoryBso = new TaskHistoryBSO()) {
                // Two history entries, a creation entry and a take entry, are written for the new
                // task before its workflow position is examined.
                taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel, (int)TaskHistoryType.ListItemCreated);
                taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel, (int)TaskHistoryType.TakeTask);
            }
            // The content is linked to the new task and saved before the snapshot; the object
            // returned by UpdateContent is the one the later update builds on.
            contentViewModel.TaskId = taskViewModel.Id;
            contentViewModel = UpdateContent(contentViewModel);
            TakeVersionCopy(listId, contentId, bundleGuid);
            using (var listWorkflowBso = new ListWorkflowBSO()) {
                using (var taskBso = new TaskBSO()) {
                    try {
                        var currentListWorkFlow = listWorkflowBso.GetListWorkflowById(taskViewModel.WfId);
                        // The next step is the list's workflow with the smallest Order greater
                        // than the current one; e.g. with steps ordered 1, 2, 3 and the task on 2,
                        // step 3 is chosen, while on 3 nothing is found.
                        var nextListWorkflow = listWorkflowBso.GetList(lw => lw.ListId == listId && lw.Order > currentListWorkFlow.Order).OrderBy(lw => lw.Order).FirstOrDefault();
                        if (nextListWorkflow == null) {

                            // With no further step the removal takes effect at once: live data is
                            // removed first, then the content is detached from the task and
                            // flagged not live, and also flagged deleted when the task type is
                            // Delete.
                            DeleteListItemFromLive(listId, contentId);

                            contentViewModel.TaskId = null;
                            contentViewModel.IsLive = false;
                            if (taskType == TaskType.Delete) contentViewModel.IsDeleted = true;
                            var contentForUpdate = new Content();
                            // StaticValueInjecter copies matching properties from the view model
                            // onto a new Content entity, which is then passed to Update.
                            StaticValueInjecter.InjectFrom(contentForUpdate, contentViewModel);
                            using (var contentBso = new ContentBSO()) {
                                contentBso.Update(contentForUpdate);
                            }
                            using (var taskHistoryBso = new TaskHistoryBSO()) {
                                // The final step writes two entries before the task is marked
                                // terminated.
                                taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel,
                                    (int)TaskActionType.Approved);
                                taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel,
                                    (int)TaskActionType.PublishFinished);
                            }
                            // Marking the task terminated closes its workflow; its WfId and
                            // BundleGuid are not changed here.
                            taskViewModel.IsTerminated = true;
                            var taskForUpdate = new MCMS.Common.Models.DbModels.Task();
                            StaticValueInjecter.InjectFrom(taskForUpdate, taskViewModel);
                            taskBso.Update(taskForUpdate);

                        } else {
                            // With a further step only an Approved entry is logged. The task moves
                            // to that step unassigned and with its bundle cleared, so a user of
                            // the next step must take it; the content's live and deleted flags are
                            // not touched here.
                            using (var taskHistoryBso = new TaskHistoryBSO()) {
                                taskHistoryBso.InsertTaskHistoryFromTask(taskViewModel,
                                    (int)TaskActionType.Approved);
                            }
                            taskViewModel.WfId = nextListWorkflow.Id;
                            taskViewModel.BundleGuid = null;
                            taskViewModel.AssignedTo = null;
                            taskViewModel.AssignedDate = null;
                            var taskForUpdate = new MCMS.Common.Models.DbModels.Task();
                            StaticValueInjecter.InjectFrom(taskForUpdate, taskViewModel);
                            taskBso.Update(taskForUpdate);
                        }
                        result.ResultType = ResultType.Başarılı;
                        return result;
                    } catch (Exception e) {
                        result.ResultType = ResultType.Giriş;
                        result.Alerts.Add(new Alert(e.Message, NotificationType.Fail));
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the list by name and runs DeleteListItem; a missing list, or one with Id 0,
        /// returns a Fail alert. Otherwise the returned result is the one from DeleteListItem.
        /// </summary>
        public static UpdateResult DeleteAndApproveListItem(string listName, Guid contentId, Guid userId) {
            var result = new UpdateResult();
            result.ResultType = ResultType.Giriş;
            var list = GetListByListName(listName);
            if (list == null || list.Id == 0) {
                result.Alerts.Add(new Alert("Liste Bulunamadı", NotificationType.Fail));
                return result;
            }
            result = DeleteListItem(list.Id, contentId, userId);
            return result;
        }
        /// <summary>
        /// Thin wrapper that passes TaskType.Delete, so IsDeleted is also set when the removal
        /// completes.
        /// </summary>
        public static UpdateResult DeleteListItem(int listId, Guid contentId, Guid userId) {
            return DeleteOrUnpublishListItem(listId, contentId, userId, TaskType.Delete);
        }
        /// <summary>
        /// Passes TaskType.Unpublish, so a completed removal only clears IsLive and leaves
        /// IsDeleted unchanged.
        /// </summary>
        public static UpdateResult UnPublishListItem(int listId, Guid contentId, Guid userId) {
            return DeleteOrUnpublishListItem(listId, contentId, userId, TaskType.Unpublish);
        }


        /// <summary>
        /// Sends an item the caller holds (status Assigned) back one workflow step, or ends its
        /// workflow when GetPrevWorkflow finds no earlier step. It stores a new bundle on the task,
        /// fills that bundle through TakeOldVersionCopy from the bundle recorded earlier for the
        /// current step, and logs history type 128 before moving the task.
        /// </summary>
        public static UpdateResult RejectListItem(int listId, Guid contentId, Guid userId) {
            var result = new UpdateResult();
            result.ResultType = ResultType.Giriş;
            try {
                var taskStatus = TaskManager.GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);
                if (taskStatus != ListItemTaskStatus.Assigned) {
                    result.Alerts.Add(new Alert("İş akışında gerekli aşamada değilsiniz. Şu anda bu içerik üzerinde işlem yapmanız mümkün olmayacak.", NotificationType.Fail));
                    return result;
                }
                var contentViewModel = GetContentById(contentId);

                var approveTask = TaskManager.GetTaskById(contentViewModel.TaskId.Value);

                var bundleGuid = Guid.NewGuid();
                approveTask.BundleGuid = bundleGuid;
                TaskManager.UpdateFromViewModel(approveTask);
                // Reloaded so the history entry below is built from the task as stored.
                approveTask = TaskManager.GetTaskById(approveTask.Id);
                TakeOldVersionCopy(listId, contentId, bundleGuid);
                var currentListWorkflow = GetListWorkflowById(approveTask.WfId);
                // The previous step is looked up by the current step's RoleId; a null result ends
                // the workflow instead of moving it.
                var previousListWorkflow = GetPrevWorkflow(listId, currentListWorkflow.RoleId);
                using (var taskHistoryBso = new TaskHistoryBSO()) {
                    taskHistoryBso.InsertTaskHistoryFromTask(approveTask, 128);
                }
                // Ending the workflow: the task is terminated and saved, a PublishFinished entry
                // is logged, and the content is detached from the task, with IsLive and IsDeleted
                // left unchanged.
                if (previousListWorkflow == null) {
                    approveTask.IsTerminated = true;
                    TaskManager.UpdateFromViewModel(approveTask);
                    approveTask = TaskManager.GetTaskById(approveTask.Id);
                    using (var taskHistoryBso = new TaskHistoryBSO()) {
                        taskHistoryBso.InsertTaskHistoryFromTask(approveTask, (int)TaskActionType.PublishFinished);
                    }
                    contentViewModel.TaskId = null;
                    var contentForUpdate = new Content();
                    StaticValueInjecter.InjectFrom(contentForUpdate, contentViewModel);
                    using (var contentBso = new ContentBSO()) {
                        contentBso.Update(contentForUpdate);
                    }
                } else {

                    // Only WfId changes here; it is saved by the update below.
                    approveTask.WfId = previousListWorkflow.Id;
                }
                // Both branches clear the assignee, so the task has to be taken again;
                // AssignedDate and BundleGuid are kept.
                approveTask.AssignedTo = null;
                using (var taskBso = new TaskBSO()) {
                    var taskForUpdate = new MCMS.Common.Models.DbModels.Task();
                    StaticValueInjecter.InjectFrom(taskForUpdate, approveTask);
                    taskBso.Update(taskForUpdate);
                }

                result.ResultType = ResultType.Başarılı;
                return result;
            } catch (Exception e) {
                // Only the outer exception message is reported, and ResultType stays Giriş.
                result.Alerts.Add(new Alert(e.Message, NotificationType.Fail));
                return result;
            }
        }

        /// <summary>
        /// Copies the history rows of an earlier bundle into the bundle given by guid. The earlier
        /// bundle is the BundleGuid of the TaskHistory entry with ActionType 2 for the content's
        /// task at its current WfId; each column except Id is copied, and BundleGuid is replaced by
        /// the new one. If no such entry exists, nothing is copied.
        /// </summary>
        public static void TakeOldVersionCopy(int listId, Guid contentId, Guid guid) {
            ListViewModel list = GetListById(listId);
            List<ListColumnViewModel> columns = GetListColumnsByListId(listId);
            ContentViewModel contentViewModel = GetContentById(contentId);
            var taskViewModel = TaskManager.GetTaskById(contentViewModel.TaskId.Value);
            using (var dbContext = new MCMSContext()) {
                var con = (SqlConnection)dbContext.Database.Connection;
                try {
                    con.Open();
                    var cmd = new SqlCommand();
                    cmd.Connection = con;
                    cmd.CommandText = @"
                        SELECT 
                              [BundleGuid]
                          FROM [dbo].[TaskHistory]
                          Where TaskId=@TaskId AND WfId=@WfId And ActionType=2 
                        ";
                    cmd.Parameters.AddWithValue("TaskId", taskViewModel.Id);
                    cmd.Parameters.AddWithValue("WfId", taskViewModel.WfId);
                    // ExecuteScalar returns the first row's value, or null when no row matches;
                    // with several matching entries one is used, and the query has no ORDER BY to
                    // pick it.
                    var bundleGuid = (Guid?)cmd.ExecuteScalar();

                    if (bundleGuid.HasValue) {
                        // Id is left out of the column list so it is not copied; e.g. columns Id,
                        // Title, SiteLanguageId give "Title,SiteLanguageId", and ",BundleGuid" is
                        // appended in the statement.
                        var fieldNames = columns.Where(c => c.FieldName != "Id").Select(c => c.FieldName).ToArray();
                        var columnFieldNames = string.Join(",", fieldNames);
                        var cmd1 = new SqlCommand();
                        cmd1.Connection = con;
                        // INSERT ... SELECT reads and writes the same history table, duplicating
                        // each row of the old bundle under the new Guid in one statement.
                        cmd1.CommandText = @"INSERT INTO [" + list.TableName + "History] (" + columnFieldNames + ",BundleGuid) " +
                                                                    "SELECT " + columnFieldNames + ", @BundleGuid" + " From [" +
                                                                    list.TableName + "History] WHERE BundleGuid=@OldBundleGuid";
                        cmd1.Parameters.AddWithValue("BundleGuid", guid);
                        cmd1.Parameters.AddWithValue("OldBundleGuid", bundleGuid);
                        cmd1.ExecuteNonQuery();
                    }
                } finally {
                    // The connection is closed even when a query throws; the exception still
                    // reaches the caller, e.g. RejectListItem's catch.
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Maps each permission row to a view model with ValueInjecter; InjectFrom returns object,
        /// hence the Cast.
        /// </summary>
        public static List<ListPermissionViewModel> GetAllPermissions() {
            using (var bso = new ListPermissionBSO()) {
                var permissions = bso.GetAll().ToList();
                var viewModels = permissions.Select(x => new ListPermissionViewModel().InjectFrom(x))
                                              .Cast<ListPermissionViewModel>()
                                              .ToList();
                return viewModels;
            }
        }

        /// <summary>
        /// Uses the BSO's own query for one list's permissions, and the BSO is disposed after that
        /// list is returned.
        /// </summary>
        public static List<ListPermissionViewModel> GetListPermissionByListId(int listId) {
            using (var bso = new ListPermissionBSO()) {
                return bso.GetListPermissionViewModels(listId);
            }
        }

    }
}
