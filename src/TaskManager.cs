/*
 * Manages workflow tasks for list content items by combining the task store with list, user and
 * history managers. GetListItemTaskStatusByListIdContentIdUserId decides whether a user may take
 * an item. CreateNewTask relies on it, then either assigns an existing unassigned task or inserts
 * one at the first workflow step. TakeOver calls CreateNewTask with a fresh bundle Guid, points
 * the content at the task, copies a version under that bundle and logs history. Each method opens
 * and disposes its own TaskBSO, and refusals are returned as null.
 */
using System;
using System.Linq;
using Omu.ValueInjecter;
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;

namespace BLL
{
    public class TaskManager
    {
        /// <summary>
        /// Fetches one page of tasks, then fills each task's Title from the "Title" field of its
        /// list item in the language chosen by the defaultLanguage slug.
        /// </summary>
        public static TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? IsTerminated, int? taskType, string defaultLanguage)
        {
            using (TaskBSO taskBSO = new TaskBSO())
            {
                var taskList = taskBSO.GetTasksByCriteria(page, pageSize, userId, roleId, IsTerminated, taskType);
                foreach (var task in taskList.TaskList)
                {
                    // The slug is resolved to a site language, whose ContentId is passed as the
                    // language id for the item lookup.
                    var content = ListManager.GetListItemByListIdContentIdSitelanguageId(task.ListId, task.ContentId, SiteManager.GetSiteLanguagesBySlug(defaultLanguage).ContentId);
                    task.Title = content["Title"];
                }
                return taskList;
            }
        }

        /// <summary>
        /// Passes the same filters to the task store and disposes it before returning the count.
        /// </summary>
        public static int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            using (TaskBSO taskBSO = new TaskBSO())
            {
                return taskBSO.GetTaskCountByCriteria(userId,roleId, isTerminated, taskType);
            }
        }

        /// <summary>
        /// Creates a task assigned to userId at the list's first workflow step. It returns null
        /// when the list has no workflow, when the user lacks that step's role, or when Insert
        /// reports no rows.
        /// </summary>
        public static TaskViewModel NewTask(int listId, Guid bundleGuid, Guid userId, TaskType taskType, Guid contentId)
        {
            using (TaskBSO taskBSO = new TaskBSO())
            {
                // OrderBy is stable, so the lowest Order wins and ties keep their source order.
                var workflow = ListManager.GetListWorkflowsByListId(listId).OrderBy(w => w.Order).FirstOrDefault();
                if (workflow == null)
                    return null;

                var roles = UserManager.GetUserRolesByUserId(userId);
                if (!roles.Exists(r => r.RoleId == workflow.RoleId))
                    return null;

                var taskViewModel = new TaskViewModel();
                var task = new Task();
                task.ListId = listId;
                task.WfId = workflow.Id;
                task.BundleGuid = bundleGuid;
                task.AssignedTo = userId;
                // DateTime.Now is read separately for each field, so the assigned, create and
                // update times can differ by a few ticks.
                task.AssignedDate = DateTime.Now;
                task.TaskType = (int)taskType;
                task.IsTerminated = false;
                task.CreateBy = userId;
                task.CreateDate = DateTime.Now;
                task.UpdateBy = userId;
                task.UpdateDate = DateTime.Now;
                task.ContentId = contentId;
                if (taskBSO.Insert(task) > 0)
                {
                    taskViewModel.InjectFrom(task);
                    return taskViewModel;
                }
                else
                {
                    return null;
                }
            }          
        }

        /// <summary>
        /// Assigns the item to userId only when the status check reports it suited and unassigned.
        /// If the content already has a task, that task is claimed. Otherwise a new task is
        /// inserted at the first workflow step.
        /// </summary>
        public static TaskViewModel CreateNewTask(int listId, Guid contentId, Guid bundleGuid, Guid userId, TaskType taskType)
        {
            // A null status comes from a TaskId that matches no task; it is refused here like any
            // other status.
            var taskStatus = GetListItemTaskStatusByListIdContentIdUserId(listId, contentId, userId);
            if (taskStatus == null || taskStatus.Value != ListItemTaskStatus.UserIsSuitedContentIsNotAssignedToAnyone)
                return null;

            var roles = UserManager.GetUserRolesByUserId(userId);
            using (TaskBSO taskBSO = new TaskBSO())
            {
                ListWorkflowViewModel workflow;
                ContentViewModel content = ListManager.GetContentById(contentId);
                if (content.TaskId.HasValue)
                {
                    var existingTask = taskBSO.Find(t => t.Id == content.TaskId);
                    // The unassigned and role checks are repeated against freshly loaded data
                    // before the existing task is claimed.
                    if (existingTask == null || existingTask.AssignedTo != null)
                        return null;
                    workflow = ListManager.GetListWorkflowById(existingTask.WfId);
                    if (!roles.Any(r => r.RoleId == workflow.RoleId))
                        return null;

                    existingTask.BundleGuid = bundleGuid;
                    existingTask.AssignedTo = userId;
                    existingTask.AssignedDate = DateTime.Now;
                    existingTask.UpdateBy = userId;
                    existingTask.UpdateDate = DateTime.Now;
                    // The workflow was loaded from existingTask.WfId, so this keeps the task on
                    // its current step.
                    existingTask.WfId = workflow.Id;
                    if (taskBSO.Update(existingTask) != 0)
                    {
                        // The stored row is reloaded so that the caller sees what Update
                        // persisted.
                        return GetTaskById(existingTask.Id);
                    }
                    else
                        return null;

                }
                else
                {
                    workflow = new ListWorkflowViewModel();
                    // GetFirstWorkflow's result is copied by matching property names into a view
                    // model.
                    workflow.InjectFrom(ListManager.GetFirstWorkflow(listId));
                    if (!roles.Any(r => r.RoleId == workflow.RoleId))
                        return null;

                    var taskViewModel = new TaskViewModel();
                    var task = new Task();
                    task.ListId = listId;
                    task.WfId = workflow.Id;
                    task.BundleGuid = bundleGuid;
                    task.AssignedTo = userId;
                    task.AssignedDate = DateTime.Now;
                    task.TaskType = (int)taskType;
                    task.IsTerminated = false;
                    task.CreateBy = userId;
                    task.CreateDate = DateTime.Now;
                    task.UpdateBy = userId;
                    task.UpdateDate = DateTime.Now;
                    task.ContentId = contentId;
                    if (taskBSO.Insert(task) > 0)
                    {
                        taskViewModel.InjectFrom(task);
                        return taskViewModel;
                    }
                    else
                        return null;
                }
            }
        }

        /// <summary>
        /// Takes an item over for userId under a fresh bundle Guid, which links the task, the
        /// content's LiveBundleGuid and the version copy. The task is created first, so a refusal
        /// returns null before the content is touched.
        /// </summary>
        public static TaskViewModel TakeOver(int listId, Guid contentId, Guid userId, TaskType taskType)
        {
            Guid newBundleGuid = Guid.NewGuid();
            var newTask = CreateNewTask(listId, contentId, newBundleGuid, userId, taskType);
            if (newTask == null)
                return null;

            ContentViewModel content = ListManager.GetContentById(contentId);
            if (content == null) return null;
            
            content.TaskId = newTask.Id;
            content.LiveBundleGuid = newBundleGuid;
            ListManager.UpdateContent(content);
            // Runs after the content update, so the copy is taken under the bundle the content now
            // points at.
            ListManager.TakeVersionCopy(listId, contentId, newBundleGuid);
            using (TaskHistoryBSO taskHistoryBSO = new TaskHistoryBSO())
            {
                // History gets a take-task entry and no comment for each takeover.
                taskHistoryBSO.InsertTaskHistoryFromTask(newTask, (int)TaskHistoryType.TakeTask, null);
            }
            return newTask;
        }


        /// <summary>
        /// Works as a decision table. A task assigned to another user gives AssignedToSomebodyElse,
        /// and one assigned to this user gives AssignedToUser. A TaskId with no matching task gives
        /// null. An unassigned task whose current step's role the user holds gives
        /// NotAssignedToAnyone, and anything else gives NotSuited. Without a content id, only the
        /// first workflow's role decides.
        /// </summary>
        public static ListItemTaskStatus? GetListItemTaskStatusByListIdContentIdUserId(int listId, Guid? contentId, Guid userId)
        {
            using (TaskBSO taskBSO = new TaskBSO())
            {
                var roles = UserManager.GetUserRolesByUserId(userId);
                if (contentId.HasValue)
                {
                    var content = ListManager.GetContentById(contentId.Value);
                    if (content.TaskId.HasValue)
                    {
                        var task = taskBSO.Find(t => t.Id == content.TaskId);
                        // AssignedTo is nullable, so these comparisons are lifted and only match a
                        // non-null value.
                        if (task != null && task.AssignedTo != null && task.AssignedTo != userId)
                            return ListItemTaskStatus.UserIsSuitedContentIsAssignedToSomebodyElse;

                        if (task != null && task.AssignedTo != null && task.AssignedTo == userId)
                            return ListItemTaskStatus.UserIsSuitedContentIsAssignedToUser;

                        if (task == null)
                            return null;

                        if (task != null && task.AssignedTo == null)
                        {
                            // The check uses the task's current step, not the list's first
                            // workflow.
                            var workFlow = ListManager.GetListWorkflowById(task.WfId);
                            if (roles.Any(r => r.RoleId == workFlow.RoleId))
                                return ListItemTaskStatus.UserIsSuitedContentIsNotAssignedToAnyone;
                        }
                        return ListItemTaskStatus.UserIsNotSuitedNoThingToDo;

                    }
                    else
                    {
                        // Without a task the first workflow step decides; a list with no workflow
                        // gives not suited.
                        var workFlow = ListManager.GetFirstWorkflow(listId);
                        if (workFlow != null && roles.Any(r => r.RoleId == workFlow.RoleId))
                            return ListItemTaskStatus.UserIsSuitedContentIsNotAssignedToAnyone;
                    }
                    return ListItemTaskStatus.UserIsNotSuitedNoThingToDo;
                }
                else
                {
                    // With no content id, the user qualifies exactly when they hold the first
                    // workflow step's role.
                    var workFlow = ListManager.GetFirstWorkflow(listId);
                    if (workFlow != null)
                        if (roles.Any(r => r.RoleId == workFlow.RoleId))
                            return ListItemTaskStatus.UserIsSuitedContentIsNotAssignedToAnyone;
                }
                return ListItemTaskStatus.UserIsNotSuitedNoThingToDo;
            }
        }
        
        /// <summary>
        /// Copies the stored task field by field into a view model and returns null when no task
        /// has that id. The finally block disposes the store just as a using block would.
        /// </summary>
        public static TaskViewModel GetTaskById(int id)
        {
            TaskBSO taskBSO = new TaskBSO();
            try
            {
                Task task = taskBSO.Find(t => t.Id == id);
                if (task == null) return null;
                TaskViewModel taskViewModel = new TaskViewModel
                {
                    Id = task.Id,
                    ListId = task.ListId,
                    WfId = task.WfId,
                    TaskType = task.TaskType,
                    BundleGuid = task.BundleGuid,
                    AssignedTo = task.AssignedTo,
                    AssignedDate = task.AssignedDate,
                    IsTerminated = task.IsTerminated,
                    CreateBy = task.CreateBy,
                    CreateDate = task.CreateDate,
                    UpdateBy = task.UpdateBy,
                    UpdateDate = task.UpdateDate,
                    ContentId = task.ContentId
                };
                return taskViewModel;
            }
            finally
            {
                if (taskBSO != null)
                    taskBSO.Dispose();
            }
        }
        /// <summary>
        /// Builds a new Task from the view model by matching property names and returns the store's
        /// Update result; callers above treat nonzero as success.
        /// </summary>
        public static int UpdateFromViewModel(TaskViewModel taskViewModel)
        {
            Task task = new Task();
            task.InjectFrom(taskViewModel);
            TaskBSO taskBSO = new TaskBSO();
            try
            {
                return taskBSO.Update(task);
            }
            finally
            {
                if (taskBSO != null)
                    taskBSO.Dispose();
            }
        }
    }
}
