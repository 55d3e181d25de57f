/*
 * Tests TaskManager's inbox paging and counts, the task status a user sees for a list item, taking
 * over a task, and creating new ones. Lists come from ListItemFlowTests.NewList, and the tests
 * expect a user holding Db.AdminRole to be suited to its entry step. Items are added and approved
 * through ListManager, so the tasks under test arise from the list workflow itself. Most tests
 * read the status (S, the ListItemTaskStatus enum) before and after an action to show what the
 * action changed.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using BLL;
using MCMS.BOL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using Xunit;
using S = MCMS.Common.Models.Enumeration.ListItemTaskStatus;

namespace Tests
{
    public class TaskJobsTests
    {
        public TaskJobsTests()
        {
            Db.Ready();
        }

        /// <summary>
        /// A new active user, holding the role when one is given.
        /// </summary>
        internal static UserViewModel NewUser(Guid? role = null)
        {
            // The password is stored as the plain string "p". The role row is added only when a
            // role is given, so NewUser() with no argument makes a user with no role at all.
            // UserRoleModuleJobsTests reuses this helper.
            var user = UserManager.Insert(new UserViewModel { Title = "Kişi", Slug = Db.Unique("u"), Password = "p", IsActive = true });
            if (role.HasValue)
                UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role.Value, CreateDate = DateTime.Now });
            return user;
        }

        /// <summary>
        /// Form values holding only a Title field.
        /// </summary>
        static NameValueCollection Title(string title) => new NameValueCollection { { "Title", title } };

        /// <summary>
        /// Inserts an item in Turkish on behalf of user and returns its ContentId.
        /// </summary>
        static Guid Add(ListViewModel list, UserViewModel user, string title) =>
            ListManager.InsertListItem(list.Id, null, Db.Turkish, Title(title), user, null).ContentId;

        /// <summary>
        /// A null contentId asks about starting a new item, not an existing one.
        /// </summary>
        static S? Status(ListViewModel list, Guid? contentId, UserViewModel user) =>
            TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, contentId, user.Id);

        [Fact]
        public void The_inbox_pages_a_users_tasks_with_their_titles_and_counts_them()
        {
            var list = ListItemFlowTests.NewList();
            var user = NewUser(Db.AdminRole);
            Add(list, user, "Bir");
            Add(list, user, "İki");

            // Page 1 with size 10, not terminated, type NewTask, with titles read in the "tr"
            // language.
            var tasks = TaskManager.GetTasksByCriteria(1, 10, user.Id, Db.AdminRole, false, (int)TaskType.NewTask, "tr").TaskList;

            // Sorted because the assert does not rely on the inbox order.
            Assert.Equal(new[] { "Bir", "İki" }, tasks.Select(t => t.Title).OrderBy(t => t));
            Assert.Equal(2, TaskManager.GetTaskCountByCriteria(user.Id, Db.AdminRole, false, (int)TaskType.NewTask));
            // With every filter null, page 2 at size 1 holds exactly one of the two tasks.
            Assert.Single(TaskManager.GetTasksByCriteria(2, 1, user.Id, null, null, null, "tr").TaskList);
            // A role the user does not hold matches no tasks.
            Assert.Equal(0, TaskManager.GetTaskCountByCriteria(user.Id, Guid.NewGuid(), null, null));
        }

        [Fact]
        public void The_inbox_filters_on_termination_and_type_and_an_unknown_language_leaves_titles_empty()
        {
            var list = ListItemFlowTests.NewList();
            var user = NewUser(Db.AdminRole);
            var done = Add(list, user, "Biten");
            Add(list, user, "Açık");
            // Approving "Biten" terminates its task while "Açık" stays open, so each termination
            // filter counts one.
            ListManager.ApproveListItem(list, done, Db.Turkish, Title("Biten"), user, null);

            Assert.Equal(1, TaskManager.GetTaskCountByCriteria(user.Id, null, true, null));
            Assert.Equal("Biten", TaskManager.GetTasksByCriteria(1, 10, user.Id, null, true, null, "tr").TaskList.Single().Title);
            Assert.Equal(1, TaskManager.GetTaskCountByCriteria(user.Id, null, false, null));
            // Neither task has type Delete.
            Assert.Equal(0, TaskManager.GetTaskCountByCriteria(user.Id, null, null, (int)TaskType.Delete));
            // An unknown language code still returns the tasks, but every Title is null.
            Assert.All(TaskManager.GetTasksByCriteria(1, 10, user.Id, null, null, null, "xx").TaskList, t => Assert.Null(t.Title));
        }

        [Fact]
        public void Taking_over_a_published_item_starts_a_task_points_the_content_at_it_copies_the_version_and_logs_it()
        {
            var list = ListItemFlowTests.NewList();
            var user = NewUser(Db.AdminRole);
            // Published through the overload that takes the user's Id rather than the view model.
            var id = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Title("Yayında"), user.Id, null).ContentId;
            var stranger = NewUser();
            Assert.Equal(S.NewTask, Status(list, id, user));
            // A user with no role is not suited, so their take-over returns null and the content
            // gets no TaskId.
            Assert.Equal(S.UserIsNotSuitedNoThingToDo, Status(list, id, stranger));
            Assert.Null(TaskManager.TakeOver(list.Id, id, stranger.Id, TaskType.ListItem));
            Assert.Null(ListManager.GetContentById(id).TaskId);

            var task = TaskManager.TakeOver(list.Id, id, user.Id, TaskType.ListItem);

            var content = ListManager.GetContentById(id);
            // Take-over points the content at the new task and sets LiveBundleGuid to the task's
            // bundle. The published Title is copied into that bundle and can be read through it.
            Assert.Equal(task.Id, content.TaskId);
            Assert.Equal(task.BundleGuid, content.LiveBundleGuid);
            var stored = TaskManager.GetTaskById(task.Id);
            Assert.Equal(user.Id, stored.AssignedTo);
            Assert.Equal((int)TaskType.ListItem, stored.TaskType);
            Assert.Equal("Yayında", ListManager.GetListItemByListIdContentIdSitelanguageIdBundleGuid(list.Id, id, Db.Turkish, task.BundleGuid.ToString())["Title"]);
            // TaskHistoryBSO is disposable, hence the using; the take-over leaves a history row
            // for the task.
            using (var bso = new TaskHistoryBSO())
                Assert.Equal(2, bso.Find(h => h.TaskId == task.Id).ActionType);
            // Once the task is taken, its owner may update the item, and a user without the role
            // sees it as assigned to somebody else.
            Assert.Equal(S.Updatable, Status(list, id, user));
            Assert.Equal(S.UserIsSuitedContentIsAssignedToSomebodyElse, Status(list, id, stranger));
        }

        [Fact]
        public void An_unassigned_task_at_a_later_step_is_claimed_only_by_a_holder_of_that_steps_role()
        {
            var list = ListItemFlowTests.NewList();
            var editorRole = Guid.NewGuid();
            // A second step with Order 2, held by a new role that writer does not have.
            ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Son", RoleId = editorRole, Order = 2 });
            var writer = NewUser(Db.AdminRole);
            var editor = NewUser(editorRole);
            var other = NewUser(editorRole);
            var id = Add(list, writer, "Taslak");
            // Approving moves the item to step 2 and leaves an open task with no assignee, so
            // writer has nothing to do and editor sees it as not taken.
            ListManager.ApproveListItem(list, id, Db.Turkish, Title("Taslak"), writer, null);
            var open = TaskManager.GetTaskById(ListManager.GetContentById(id).TaskId.Value);
            Assert.Null(open.AssignedTo);
            Assert.Equal(S.UserIsNotSuitedNoThingToDo, Status(list, id, writer));
            Assert.Equal(S.NotTaken, Status(list, id, editor));

            var claimed = TaskManager.TakeOver(list.Id, id, editor.Id, TaskType.ListItem);

            // Claiming reuses the existing open task and its workflow step instead of making a new
            // one.
            Assert.Equal(open.Id, claimed.Id);
            Assert.Equal(open.WfId, claimed.WfId);
            Assert.Equal(editor.Id, claimed.AssignedTo);
            Assert.Equal(S.UserIsSuitedContentIsAssignedToSomebodyElse, Status(list, id, other));
            // other holds the step's role too, but the task is already claimed, so creating
            // another task returns null.
            Assert.Null(TaskManager.CreateNewTask(list.Id, id, Guid.NewGuid(), other.Id, TaskType.ListItem));
        }

        [Fact]
        public void A_new_task_needs_the_entry_steps_role_and_a_task_is_read_and_written_by_id()
        {
            var list = ListItemFlowTests.NewList();
            var user = NewUser(Db.AdminRole);
            var contentId = Guid.NewGuid();
            Assert.Equal(S.NewTask, Status(list, null, user));
            Assert.Equal(S.UserIsNotSuitedNoThingToDo, Status(list, null, NewUser()));
            // A user without the entry step's role cannot start a task.
            Assert.Null(TaskManager.NewTask(list.Id, Guid.NewGuid(), NewUser().Id, TaskType.NewTask, contentId));

            var task = TaskManager.NewTask(list.Id, Guid.NewGuid(), user.Id, TaskType.NewTask, contentId);

            // A new task starts at the list's first workflow step.
            Assert.Equal(ListManager.GetFirstWorkflow(list.Id).Id, task.WfId);
            task.IsTerminated = true;
            // Returns the number of rows written: 1 for an existing task, 0 for an Id that matches
            // none.
            Assert.Equal(1, TaskManager.UpdateFromViewModel(task));
            Assert.True(TaskManager.GetTaskById(task.Id).IsTerminated);
            Assert.Null(TaskManager.GetTaskById(int.MaxValue));
            Assert.Equal(0, TaskManager.UpdateFromViewModel(new TaskViewModel { Id = int.MaxValue }));

            // A list with no workflow steps: nobody is suited, for a new item or an existing one,
            // and NewTask returns null.
            var bare = ListManager.InsertList(new ListViewModel { Title = "Akışsız", TableName = Db.Unique("L"), Type = 1, IsActive = true, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now });
            Assert.Equal(S.UserIsNotSuitedNoThingToDo, Status(bare, null, user));
            Assert.Equal(S.UserIsNotSuitedNoThingToDo, Status(bare, ListManager.InsertContent(new ContentViewModel()).Id, user));
            Assert.Null(TaskManager.NewTask(bare.Id, Guid.NewGuid(), user.Id, TaskType.NewTask, contentId));

            var item = Add(list, user, "Kayıp");
            var content = ListManager.GetContentById(item);
            // Pointing the content at a task Id that matches no row makes the status lookup return
            // null.
            content.TaskId = int.MaxValue;
            ListManager.UpdateContent(content);
            Assert.Null(Status(list, item, user));
        }
    }
}
