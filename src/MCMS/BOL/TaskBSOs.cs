using System;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL
{
    public class TaskBSO : BSO<Task>
    {
        /// <summary>
        /// Page page (from 1) of the tasks, newest change first. Each filter is left out when null:
        /// userId is the assignee, roleId the role of the task's current workflow step.
        /// </summary>
        public TaskListViewModel GetTasksByCriteria(int page, int pageSize, Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            var tasks = Query(userId, roleId, isTerminated, taskType)
                .OrderByDescending(t => t.UpdateDate).ThenByDescending(t => t.Id)
                .Skip((page - 1) * pageSize).Take(pageSize).ToList();
            return new TaskListViewModel { TaskList = tasks.ToModel<Task, TaskViewModel>() };
        }

        public int GetTaskCountByCriteria(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            return Query(userId, roleId, isTerminated, taskType).Count();
        }

        private IQueryable<Task> Query(Guid? userId, Guid? roleId, bool? isTerminated, int? taskType)
        {
            IQueryable<Task> tasks = Set.AsNoTracking();
            if (userId.HasValue)
                tasks = tasks.Where(t => t.AssignedTo == userId.Value);
            if (roleId.HasValue)
                tasks = tasks.Where(t => Context.ListWorkflows.Any(w => w.Id == t.WfId && w.RoleId == roleId.Value));
            if (isTerminated.HasValue)
                tasks = tasks.Where(t => t.IsTerminated == isTerminated.Value);
            if (taskType.HasValue)
                tasks = tasks.Where(t => t.TaskType == taskType.Value);
            return tasks;
        }
    }

    public class TaskHistoryBSO : BSO<TaskHistory>
    {
        /// <summary>
        /// Logs an action on the task at its current step and bundle, by the user who holds it (or
        /// last changed it).
        /// </summary>
        public int InsertTaskHistoryFromTask(TaskViewModel task, int actionType, string comment = null)
        {
            return Insert(new TaskHistory
            {
                TaskId = task.Id,
                WfId = task.WfId,
                BundleGuid = task.BundleGuid,
                ActionType = actionType,
                Comment = comment,
                CreateBy = task.AssignedTo ?? task.UpdateBy,
                CreateDate = DateTime.Now
            });
        }
    }
}
