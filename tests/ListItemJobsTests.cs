/*
 * Drives list items through their workflow on the shared database and checks the tables and task
 * records that result. Each test builds new lists whose tables have names of their own, so tests
 * do not see each other's rows; the editor user and role are made once, on first use, and reused.
 * History and Live read the version and published tables straight through SQL, ordered by Id, so a
 * test can check a version by its position. The manager calls need Db.Ready, in the constructor,
 * to have created the schema and set the request context.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web.Security;
using BLL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.Enumeration;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Xunit;

namespace Tests
{
    /// <summary>
    /// List items through their workflow: adding, updating, approving, rejecting, deleting, reading and
    /// listing them, on a list with columns of several types and a one-step or two-step workflow.
    /// </summary>
    public class ListItemJobsTests
    {
        /// <summary>
        /// Made at most once per test run because the Lazy runs its factory on first use; the
        /// unique slugs keep a second test run from clashing with users and roles already in the
        /// database.
        /// </summary>
        private static readonly Lazy<UserViewModel> LazyEditor = new Lazy<UserViewModel>(() =>
        {
            var role = RoleManager.InsertRole(new RoleViewModel { Name = "Editör", Slug = Db.Unique("editor"), IsActive = true });
            // The password is stored in the same MD5 form that the password column is expected to
            // hold.
            var user = UserManager.Insert(new UserViewModel { Title = "Editör", Slug = Db.Unique("editor"), Password = Md5("editor"), IsActive = true });
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role.Id, CreateDate = DateTime.Now });
            return user;
        });

        private static readonly Lazy<UserViewModel> LazyAdmin = new Lazy<UserViewModel>(() => UserManager.GetUserByUserId(Db.Admin));

        public ListItemJobsTests()
        {
            Db.Ready();
        }

        /// <summary>
        /// Loaded once from the seeded administrator account.
        /// </summary>
        private static UserViewModel Admin => LazyAdmin.Value;

        /// <summary>
        /// A second user with a role of its own, the approver of the second step.
        /// </summary>
        private static UserViewModel Editor => LazyEditor.Value;

        /// <summary>
        /// Gives the uppercase hexadecimal MD5 that FormsAuthentication produces; the password
        /// tests compare the stored values against it.
        /// </summary>
        private static string Md5(string text) => FormsAuthentication.HashPasswordForStoringInConfigFile(text, "md5");

        /// <summary>
        /// A list with a required multi-language text (3 to 20 characters), shared decimal, date,
        /// yes/no, unique code and password columns, and a workflow of one step (administrator) or
        /// two (administrator, then editor).
        /// </summary>
        private static ListViewModel NewList(bool twoSteps = false, bool uniquify = false)
        {
            var list = ListItemFlowTests.NewList();
            // The second step belongs to the editor's role, so only a user of that role can
            // approve there after the administrator's step.
            if (twoSteps)
                ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Yayın", RoleId = UserManager.GetUserRolesByUserId(Editor.Id)[0].RoleId, Order = 2 });
            ListManager.UpdateListColumns(new List<ListColumnViewModel>
            {
                Column(list, "Summary", "Özet", 1, c => { c.IsMultiLanguage = true; c.IsRequired = true; c.MinLength = 3; c.MaxLength = 20; c.IsFilter = true; }),
                Column(list, "Price", "Fiyat", 19, c => c.DecimalDigitCount = 2),
                Column(list, "Day", "Gün", 9),
                Column(list, "Featured", "Öne Çıkan", 25),
                Column(list, "Code", "Kod", 1, c => { c.IsUnique = true; c.IsUniquification = uniquify; c.MaxLength = 12; }),
                Column(list, "Secret", "Parola", 17),
            });
            // Every column shares SortOrder 6 and appears in the grid; Summary alone is a filter,
            // which the grid test depends on.
            return list;
        }

        /// <summary>
        /// Fills the fields that every column needs, then lets the caller change only the ones that
        /// matter for that column.
        /// </summary>
        private static ListColumnViewModel Column(ListViewModel list, string name, string title, int type, Action<ListColumnViewModel> set = null)
        {
            var column = new ListColumnViewModel { ListId = list.Id, FieldName = name, Title = title, Type = type, SortOrder = 6, IsGrid = true, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now, UpdateDate = DateTime.Now };
            set?.Invoke(column);
            return column;
        }

        /// <summary>
        /// Price, Day and Featured are given the same values in every call; a test changes one by
        /// replacing its entry in the returned collection. Code is added only when it is passed, so
        /// most items leave it empty.
        /// </summary>
        private static NameValueCollection Values(string title, string summary, string code = null)
        {
            var values = new NameValueCollection { { "Title", title }, { "Summary", summary }, { "Price", "12.50" }, { "Day", "2026-03-01" }, { "Featured", "1" } };
            if (code != null)
                values.Add("Code", code);
            return values;
        }

        /// <summary>
        /// The version table is the list table's name with "History" appended. Ordering by Id keeps
        /// the rows in the order they were written, which First, Last and Skip in the tests depend
        /// on.
        /// </summary>
        internal static DataRow[] History(ListViewModel list, Guid contentId) =>
            Db.Sql("SELECT * FROM [" + list.TableName + "History] WHERE ContentId=@p0 ORDER BY Id", contentId).Rows.Cast<DataRow>().ToArray();

        private static DataRow[] Live(ListViewModel list, Guid contentId) =>
            Db.Sql("SELECT * FROM [" + list.TableName + "] WHERE ContentId=@p0 ORDER BY Id", contentId).Rows.Cast<DataRow>().ToArray();

        /// <summary>
        /// Reading Value throws when the content has no task, so this is called only on items still
        /// in the workflow.
        /// </summary>
        private static TaskViewModel TaskOf(Guid contentId) => TaskManager.GetTaskById(ListManager.GetContentById(contentId).TaskId.Value);

        /// <summary>
        /// By default the item is added in Turkish by the administrator with no posted files; a
        /// content id adds a language to an existing item.
        /// </summary>
        private static InsertResult Insert(ListViewModel list, NameValueCollection values, Guid? contentId = null, Guid? language = null, UserViewModel user = null) =>
            ListManager.InsertListItem(list.Id, contentId, language ?? Db.Turkish, values, user ?? Admin, null);

        /// <summary>
        /// When the result is not Success, the joined alert messages become the failure text, which
        /// shows why the layer refused.
        /// </summary>
        private static void Ok(ResultType type, List<Alert> alerts) =>
            Assert.True(type == ResultType.Success, string.Join("; ", alerts.Select(a => a.Message)));

        [Fact]
        public void Insert_adds_a_content_with_its_first_task_and_then_a_second_language()
        {
            var list = NewList();
            // The two seconds on each side give room for differences between the clock here and
            // the one used when CreateDate was stamped.
            var before = DateTime.Now.AddSeconds(-2);

            var added = Insert(list, Values("Yaz Kampı", "Kısa özet", "K1"));
            Ok(added.ResultType, added.Alerts);
            var englishValues = Values("Summer Camp", "Short summary", "K1");
            // A shared column takes its value from the last language saved, so this price should
            // appear on the Turkish row of the new version as well.
            englishValues["Price"] = "20";
            var english = Insert(list, englishValues, added.ContentId, Db.English);
            Ok(english.ResultType, english.Alerts);

            var content = ListManager.GetContentById(added.ContentId);
            Assert.False(content.IsLive);
            var task = TaskManager.GetTaskById(content.TaskId.Value);
            Assert.Equal(Db.Admin, task.AssignedTo);
            var rows = History(list, added.ContentId);
            // The three rows are the first Turkish version, then a second version holding Turkish
            // and English together under the task's bundle.
            Assert.Equal(3, rows.Length);
            var tr = rows[0];
            Assert.Equal("yaz-kampi", tr["Slug"]);
            Assert.Equal(Db.Admin, tr["CreatedBy"]);
            Assert.InRange((DateTime)tr["CreateDate"], before, DateTime.Now.AddSeconds(2));
            // The first row keeps the first price, 12.50, while the Turkish row of the later
            // version holds 20.
            Assert.Equal(12.50m, tr["Price"]);
            Assert.Equal(new DateTime(2026, 3, 1), tr["Day"]);
            Assert.Equal(true, tr["Featured"]);
            Assert.Equal(task.BundleGuid, rows[1]["BundleGuid"]);
            Assert.Equal(new[] { Db.Turkish, Db.English }, rows.Skip(1).Select(r => (Guid)r["SiteLanguageId"]));
            Assert.Equal("summer-camp", rows[2]["Slug"]);
            Assert.Equal("Kısa özet", rows[1]["Summary"]);
            Assert.Equal(20m, rows[1]["Price"]);
        }

        [Fact]
        public void Add_and_approve_on_two_steps_leaves_the_task_at_the_second_step()
        {
            // With two steps, the administrator's approval finishes only the first step.
            var list = NewList(twoSteps: true);

            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Haber", "Özet metni"), Db.Admin, null);

            Ok(added.ResultType, added.Alerts);
            Assert.False(ListManager.GetContentById(added.ContentId).IsLive);
            var task = TaskOf(added.ContentId);
            Assert.Equal(2, ListManager.GetListWorkflowById(task.WfId).Order);
            // The task waits at order 2 with no one assigned until a user of that step takes it
            // over.
            Assert.Null(task.AssignedTo);
            Assert.Empty(Live(list, added.ContentId));
        }

        [Fact]
        public void Update_changes_the_held_version_and_update_and_approve_takes_the_item_over()
        {
            var list = NewList();
            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Eski", "Eski özet"), Db.Admin, null);
            Ok(added.ResultType, added.Alerts);

            // On a one-step list the administrator's update-and-approve publishes the new values
            // at once and ends the task.
            var updated = ListManager.UpdateAndApproveListItem(list.TableName, added.ContentId, Db.Turkish, Values("Yeni", "Yeni özet"), Db.Admin, null);

            Ok(updated.ResultType, updated.Alerts);
            var live = Live(list, added.ContentId).Single();
            Assert.Equal("Yeni", live["Title"]);
            // The slug is made from the new title by the same friendly URL conversion.
            Assert.Equal("yeni", live["Slug"]);
            Assert.Null(ListManager.GetContentById(added.ContentId).TaskId);

            var second = Insert(list, Values("Taslak", "Taslak özet"));
            // An update of an item still held in the workflow writes a new version rather than
            // touching a live row; AffectedRows is 1.
            var update = ListManager.UpdateListItem(list.Id, second.ContentId, Db.Turkish, Values("Taslak 2", "İkinci özet"), Admin, null);
            Ok(update.ResultType, update.Alerts);
            Assert.Equal(1, update.AffectedRows);
            var last = History(list, second.ContentId).Last();
            Assert.Equal("İkinci özet", last["Summary"]);
            // The new version is filed under the bundle of the task that holds the item.
            Assert.Equal(TaskOf(second.ContentId).BundleGuid, last["BundleGuid"]);
        }

        [Fact]
        public void Approve_moves_to_the_next_step_and_publishes_at_the_last()
        {
            var list = NewList(twoSteps: true);
            var added = Insert(list, Values("Onaylanacak", "Özet"));

            // The values given to an approval are saved with it, which is how the title
            // "Onaylandı" reaches the live row at the last step.
            var first = ListManager.ApproveListItem(list, added.ContentId, Db.Turkish, Values("Onaylanacak", "Özet"), Admin, null);
            Ok(first.ResultType, first.Alerts);
            var task = TaskOf(added.ContentId);
            Assert.Equal(2, ListManager.GetListWorkflowById(task.WfId).Order);
            Assert.Empty(Live(list, added.ContentId));

            // The editor has to take the task over before approving the second step.
            TaskManager.TakeOver(list.Id, added.ContentId, Editor.Id, TaskType.ListItem);
            var last = ListManager.ApproveListItem(list, added.ContentId, Db.Turkish, Values("Onaylandı", "Özet"), Editor, null);
            Ok(last.ResultType, last.Alerts);

            var content = ListManager.GetContentById(added.ContentId);
            Assert.True(content.IsLive);
            Assert.Null(content.TaskId);
            Assert.True(TaskManager.GetTaskById(task.Id).IsTerminated);
            Assert.Equal("Onaylandı", Live(list, added.ContentId).Single()["Title"]);
        }

        [Fact]
        public void Reject_steps_back_and_at_the_first_step_ends_the_task_with_the_version_taken()
        {
            var list = NewList(twoSteps: true);
            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Gönderilen", "Özet"), Db.Admin, null);
            // After the administrator's first step the task sits at step two unassigned; the
            // editor takes it and then edits it.
            TaskManager.TakeOver(list.Id, added.ContentId, Editor.Id, TaskType.ListItem);
            var change = ListManager.UpdateListItem(list.Id, added.ContentId, Db.Turkish, Values("Editörün", "Özet"), Editor, null);
            Ok(change.ResultType, change.Alerts);
            var edited = History(list, added.ContentId).Last();
            // CreatedBy keeps the original author and UpdatedBy records the editor.
            Assert.Equal(new object[] { Db.Admin, Editor.Id }, new[] { edited["CreatedBy"], edited["UpdatedBy"] });

            // A rejection at step two sends the task back to step one, unassigned, and the latest
            // version's title returns to the one that was sent.
            var back = ListManager.RejectListItem(list.Id, added.ContentId, Editor.Id);
            Ok(back.ResultType, back.Alerts);
            var task = TaskOf(added.ContentId);
            Assert.Equal(1, ListManager.GetListWorkflowById(task.WfId).Order);
            Assert.Null(task.AssignedTo);
            Assert.Equal("Gönderilen", History(list, added.ContentId).Last()["Title"]);

            TaskManager.TakeOver(list.Id, added.ContentId, Db.Admin, TaskType.ListItem);
            // A rejection at the first step ends the task, and the content no longer points to
            // one.
            var end = ListManager.RejectListItem(list.Id, added.ContentId, Db.Admin);
            Ok(end.ResultType, end.Alerts);
            Assert.Null(ListManager.GetContentById(added.ContentId).TaskId);
            Assert.True(TaskManager.GetTaskById(task.Id).IsTerminated);
        }

        [Fact]
        public void Delete_and_unpublish_leave_live_at_once_with_one_step_and_wait_with_two()
        {
            var list = NewList();
            var a = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Silinecek", "Özet"), Db.Admin, null);
            var b = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Kaldırılacak", "Özet"), Db.Admin, null);

            // On a one-step list the delete is approved at once: the live row goes and the content
            // is marked deleted.
            var deleted = ListManager.DeleteAndApproveListItem(list.TableName, a.ContentId, Db.Admin);
            Ok(deleted.ResultType, deleted.Alerts);
            // An unpublish also removes the live row but leaves the content neither live nor
            // deleted.
            var unpublished = ListManager.UnPublishListItem(list.Id, b.ContentId, Db.Admin);
            Ok(unpublished.ResultType, unpublished.Alerts);

            Assert.Empty(Live(list, a.ContentId));
            Assert.True(ListManager.GetContentById(a.ContentId).IsDeleted);
            Assert.Empty(Live(list, b.ContentId));
            var contentB = ListManager.GetContentById(b.ContentId);
            Assert.False(contentB.IsLive || contentB.IsDeleted);

            var two = NewList(twoSteps: true);
            foreach (var delete in new[] { true, false })
            {
                var c = Insert(two, Values("İki adım", "Özet"));
                // Publishes the version through PublishListItem and then clears the task and marks
                // the content live, so the item is published on the two-step list without going
                // through both approvals.
                ListManager.PublishListItem(two.Id, c.ContentId, TaskOf(c.ContentId).BundleGuid.Value);
                var content = ListManager.GetContentById(c.ContentId);
                content.TaskId = null;
                content.IsLive = true;
                ListManager.UpdateContent(content);

                // With two steps the delete or unpublish only waits for approval, so the live row
                // stays until the editor approves.
                var waiting = delete ? ListManager.DeleteListItem(two.Id, c.ContentId, Db.Admin) : ListManager.UnPublishListItem(two.Id, c.ContentId, Db.Admin);
                Ok(waiting.ResultType, waiting.Alerts);
                Assert.Single(Live(two, c.ContentId));
                TaskManager.TakeOver(two.Id, c.ContentId, Editor.Id, TaskType.ListItem);
                var approved = ListManager.ApproveListItem(two, c.ContentId, Db.Turkish, Values("İki adım", "Özet"), Editor, null);
                Ok(approved.ResultType, approved.Alerts);
                Assert.Empty(Live(two, c.ContentId));
                content = ListManager.GetContentById(c.ContentId);
                Assert.False(content.IsLive);
                // After approval both paths remove the live row; only the delete marks the content
                // deleted.
                Assert.Equal(delete, content.IsDeleted);
            }
        }

        [Fact]
        public void Deleting_a_language_removes_it_from_the_held_version_only()
        {
            var list = NewList();
            var added = Insert(list, Values("Çift dil", "Özet"));
            // After both inserts the item has a version holding Turkish and English under the
            // task's bundle.
            Insert(list, Values("Two languages", "Summary"), added.ContentId, Db.English);
            var before = History(list, added.ContentId).Length;

            var result = ListManager.DeleteListItemSiteLanguage(list.Id, added.ContentId, Db.English, Db.Admin);

            Ok(result.ResultType, result.Alerts);
            Assert.Equal(1, result.AffectedRows);
            var rows = History(list, added.ContentId);
            var bundle = TaskOf(added.ContentId).BundleGuid;
            Assert.Equal(new[] { Db.Turkish }, rows.Where(r => r["BundleGuid"].Equals(bundle)).Select(r => (Guid)r["SiteLanguageId"]));
            // Under the task's bundle only Turkish is left, while the row count goes up by exactly
            // one.
            Assert.Equal(before + 1, rows.Length);
        }

        [Fact]
        public void Grid_pages_sorts_filters_and_counts_items()
        {
            // A list of another type, used as the lookup the Category column points to.
            var lookup = ListItemFlowTests.NewList(3);
            var sport = ListManager.AddAndApproveListItem(lookup.TableName, null, Db.Turkish, new NameValueCollection { { "Title", "Spor" } }, Db.Admin, null);
            TaskManager.TakeOver(lookup.Id, sport.ContentId, Db.Admin, TaskType.ListItem);
            // Adding a second language needs the task, so the administrator takes the live item
            // over first; the English title "Sports" is what the English grid should show.
            Ok(Insert(lookup, new NameValueCollection { { "Title", "Sports" } }, sport.ContentId, Db.English).ResultType, new List<Alert>());
            var list = NewList();
            ListManager.UpdateListColumns(new List<ListColumnViewModel> { Column(list, "Category", "Kategori", 1) });
            var columns = ListManager.GetListColumnsByListId(list.Id).ToDictionary(c => c.FieldName, c => c.Id);
            // The relation makes the grid show the related item's title in the Category field in
            // place of the stored content id.
            ListManager.InsertListRelation(new ListRelationViewModel { ListId = list.Id, ListColumnId = columns["Category"], RelatedListId = lookup.Id });
            foreach (var item in new[] { "Kamp|5|2026-01-10|1", "Kamp Ateşi|12.5|2026-03-01|0", "Deniz|1000|2026-06-15|1", "Taslak|15|2026-03-02|1" })
            {
                var parts = item.Split('|');
                var values = Values(parts[0], parts[0] + " özeti");
                values["Price"] = parts[1];
                values["Day"] = parts[2];
                values["Featured"] = parts[3];
                values["Category"] = sport.ContentId.ToString();
                // "Taslak" is only inserted and stays held, while the other three are published;
                // this splits the live (1), held (0) and all (-1) grids.
                if (parts[0] == "Taslak")
                    Insert(list, values);
                else
                    Ok(ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, values, Db.Admin, null).ResultType, new List<Alert>());
            }
            // Grid fields are named "Field_" followed by the column id, and the sort is passed as
            // an SQL fragment on the t1 alias. By price the order is Deniz 1000, Taslak 15, Kamp
            // Ateşi 12.5, Kamp 5.
            Func<Dictionary<string, object>, int, string[]> titles = (filters, isLive) =>
                ListManager.GetListItemsByListIdFieldNames(list.Id, filters, "t1.Price DESC", 0, 10, isLive, Db.Turkish).Rows.Cast<DataRow>().Select(r => (string)r["Field_" + columns["Title"]]).ToArray();
            // The count takes the language as its slug "tr" and not as a language id.
            Func<Dictionary<string, object>, int, int?> count = (filters, isLive) => ListManager.GetListItemCountByListId(list.Id, filters, isLive, "tr");
            var none = new Dictionary<string, object>();

            Assert.Equal(new[] { "Deniz", "Taslak", "Kamp Ateşi", "Kamp" }, titles(none, -1));
            Assert.Equal(new[] { "Deniz", "Kamp Ateşi", "Kamp" }, titles(none, 1));
            Assert.Equal(new[] { "Taslak" }, titles(none, 0));
            Assert.Equal(3, count(none, 1));
            // Arguments 1 and 3 return only the second and third rows of the price order, Taslak
            // and Kamp Ateşi, so they work as row bounds and not as a start and a length.
            var page = ListManager.GetListItemsByListIdFieldNames(list.Id, none, "t1.Price DESC", 1, 3, -1, Db.English);
            Assert.Equal(new[] { "Taslak", "Kamp Ateşi" }, page.Rows.Cast<DataRow>().Select(r => (string)r["Field_" + columns["Title"]]));
            Assert.Equal("Sports", page.Rows[0]["Field_" + columns["Category"]]);
            var filtered = new[]
            {
                new Dictionary<string, object> { { "FilterMin" + columns["Price"], 10.0 }, { "FilterMax" + columns["Price"], 15.0 } },
                new Dictionary<string, object> { { "FilterMin" + columns["Day"], new DateTime(2026, 2, 1) }, { "FilterMax" + columns["Day"], new DateTime(2026, 3, 1) } },
                new Dictionary<string, object> { { "Filter" + columns["Summary"], "kamp" }, { "Filter" + columns["Featured"], "1" } },
                new Dictionary<string, object> { { "FilterMin" + columns["Price"], 1000.0 } },
            };
            // Both ends of the range are inclusive: 15 and 12.5 fall between 10 and 15, while 5
            // and 1000 fall outside.
            Assert.Equal(new[] { "Taslak", "Kamp Ateşi" }, titles(filtered[0], -1));
            // The day range takes Kamp Ateşi (1 March, the upper bound); Taslak on 2 March is
            // outside the range and is not live.
            Assert.Equal(new[] { "Kamp Ateşi" }, titles(filtered[1], 1));
            // "kamp" matches both summaries whatever the case, but only Kamp has Featured set to
            // 1.
            Assert.Equal(new[] { "Kamp" }, titles(filtered[2], -1));
            Assert.Equal(new[] { "Deniz" }, titles(filtered[3], -1));
            // Counting over every state gives the same sizes as these filtered grids: 2, 1, 1 and
            // 1.
            Assert.Equal(new int?[] { 2, 1, 1, 1 }, filtered.Select(f => count(f, -1)));
            Assert.Equal("Spor", ListManager.GetListItemsByListIdFieldNames(list.Id, filtered[2], "", 0, 10, 1, Db.Turkish).Rows[0]["Field_" + columns["Category"]]);
        }

        [Fact]
        public void An_item_is_read_live_by_id_and_by_version()
        {
            var list = NewList();
            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Okunan", "Özet"), Db.Admin, null);
            // The id of the published row, which differs from the ids of its history rows.
            var liveId = (int)Live(list, added.ContentId).Single()["Id"];
            var first = History(list, added.ContentId).First();

            var live = ListManager.GetListItem(list.Id, liveId);
            var latest = ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, added.ContentId, Db.Turkish);
            var version = ListManager.GetListItemByListIdContentIdSitelanguageIdBundleGuid(list.Id, added.ContentId, Db.Turkish, first["BundleGuid"].ToString());
            var last = ListManager.GetLastListItemVersionByListIdContentId(list.Id, added.ContentId);

            Assert.Equal("Okunan", live["Title"]);
            // The reader gives values back as strings, so the ids are compared as text.
            Assert.Equal(added.ContentId.ToString(), live["ContentId"]);
            Assert.Equal(liveId.ToString(), live["Id"]);
            Assert.Equal(History(list, added.ContentId).Last()["Id"].ToString(), latest["Id"]);
            Assert.Equal(first["Id"].ToString(), version["Id"]);
            // The item was added without a Code, so the read field is null.
            Assert.Null(version["Code"]);
            Assert.Equal(latest["Id"], last.Rows[0]["Id"].ToString());
            // With no English version the reader gives an empty result and not null.
            Assert.Empty(ListManager.GetListItemByListIdContentIdSitelanguageId(list.Id, added.ContentId, Db.English));
        }

        [Fact]
        public void Versions_and_history_show_languages_and_logged_actions()
        {
            var list = NewList();
            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Tarihçe", "Özet"), Db.Admin, null);
            var bundle = Guid.NewGuid();

            // Copies the live row into the history table under the given bundle, which the next
            // assertions read back.
            ListManager.TakeVersionCopy(list.Id, added.ContentId, bundle);

            var copy = History(list, added.ContentId).Last();
            Assert.Equal(bundle, copy["BundleGuid"]);
            Assert.Equal("Tarihçe", copy["Title"]);
            var versions = ListManager.GetListVersionSiteLanguagesByListIdContentId(list.Id, added.ContentId);
            // Every site language is listed in order; ContentId is set only for the languages the
            // item has, so English gives null.
            Assert.Equal(new[] { Db.Turkish, Db.English }, versions.Select(v => v.SiteLanguageContentId));
            Assert.Equal(new Guid?[] { added.ContentId, null }, versions.Select(v => v.ContentId));
            Assert.Equal(new[] { "tr", "en" }, versions.Select(v => v.SiteLanguageSlug));
            var inBundle = ListManager.GetListHistorySiteLanguagesByListIdBundleGuid(list.Id, bundle.ToString()).Single();
            Assert.Equal(Db.Turkish, inBundle.SiteLanguageContentId);
            Assert.Equal("tr", inBundle.SiteLanguageSlug);
            Assert.Equal(new[] { "tr", "en" }, ListManager.GetListVersionSiteLanguagesByListId(list.Id).Select(v => v.SiteLanguageSlug));
            var history = ListManager.GetListItemHistory(list.Id, added.ContentId);
            // The log holds five actions for the add, approval and version copy, in the order they
            // happened; each entry carries the administrator's name, the step title and the item
            // title.
            Assert.Equal(new[] { 1, 2, 8, 64, 256 }, history.Select(h => h.ActionType));
            Assert.All(history, h => Assert.Equal("Yönetici", h.UserName));
            Assert.All(history, h => Assert.Equal("Onay", h.ListWorkFlowTitle));
            Assert.All(history, h => Assert.Equal("Tarihçe", h.ListItemTitle));
        }

        [Fact]
        public void Updating_an_item_checks_its_unique_column_against_other_live_items()
        {
            var list = NewList();
            var first = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Birinci", "Özet", "K1"), Db.Admin, null);
            Ok(first.ResultType, first.Alerts);
            var second = Insert(list, Values("İkinci", "Özet", "K2"));

            // Saving an item's own code again passes, because uniqueness is checked only against
            // other items.
            var own = ListManager.UpdateAndApproveListItem(list.TableName, first.ContentId, Db.Turkish, Values("Birinci", "Özet", "K1"), Db.Admin, null);
            var taken = ListManager.UpdateListItem(list.Id, second.ContentId, Db.Turkish, Values("İkinci", "Özet", "K1"), Admin, null);

            Ok(own.ResultType, own.Alerts);
            Assert.Equal("Kod Unique değer olmalı", taken.Alerts.Single().Message);
            // The refused update leaves the stored code unchanged.
            Assert.Equal("K2", History(list, second.ContentId).Last()["Code"]);
        }

        [Fact]
        public void Required_minimum_and_maximum_lengths_are_checked_on_insert_and_update()
        {
            var list = NewList();

            var empty = Insert(list, Values("Boş", ""));
            var tooShort = Insert(list, Values("Kısa", "ab"));
            var tooLong = Insert(list, Values("Uzun", new string('x', 21)));

            // Each check gives one message that names the column's title together with the limit
            // from its definition.
            Assert.Equal("Özet Alanı boş geçilemez.", empty.Alerts.Single().Message);
            Assert.Equal("Özet Minimum Uzunluk : 3", tooShort.Alerts.Single().Message);
            Assert.Equal("Özet Maximum Uzunluk : 20", tooLong.Alerts.Single().Message);
            Assert.All(new[] { empty, tooShort, tooLong }, r => Assert.Equal(ResultType.Failed, r.ResultType));
            // None of the refused inserts wrote a row to the version table.
            Assert.Equal(0, Db.Sql("SELECT COUNT(*) FROM [" + list.TableName + "History]").Rows[0][0]);
            var added = Insert(list, Values("Doğru", "Yeterli"));
            var update = ListManager.UpdateListItem(list.Id, added.ContentId, Db.Turkish, Values("Doğru", new string('x', 21)), Admin, null);
            Assert.Equal("Özet Maximum Uzunluk : 20", update.Alerts.Single().Message);
            Assert.Equal("Yeterli", History(list, added.ContentId).Last()["Summary"]);
        }

        [Fact]
        public void A_refused_update_or_approval_fails_and_moves_nothing_on()
        {
            var list = NewList(twoSteps: true);
            var held = Insert(list, Values("Tutulan", "Özet"));
            var sent = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Gönderilen", "Özet"), Db.Admin, null);
            TaskManager.TakeOver(list.Id, sent.ContentId, Editor.Id, TaskType.ListItem);

            // The held item belongs to the administrator, so the editor's update-and-approve is
            // refused.
            var notHeld = ListManager.UpdateAndApproveListItem(list.TableName, held.ContentId, Db.Turkish, Values("Başkasının", "Özet"), Editor.Id, null);
            var empty = ListManager.ApproveListItem(list, sent.ContentId, Db.Turkish, Values("Boş özetli", ""), Editor, null);

            Assert.DoesNotContain(ResultType.Success, new[] { notHeld.ResultType, empty.ResultType });
            Assert.StartsWith("Üzerinize almadığınız bir kaydı değiştirip", notHeld.Alerts.Single().Message);
            Assert.Contains("Özet Alanı boş geçilemez.", empty.Alerts.Select(a => a.Message));
            // Both refusals leave the tasks where they were: the held item at step one and still
            // the administrator's, the sent item at step two.
            Assert.Equal(new[] { 1, 2 }, new[] { held, sent }.Select(i => ListManager.GetListWorkflowById(TaskOf(i.ContentId).WfId).Order));
            Assert.Equal(Db.Admin, TaskOf(held.ContentId).AssignedTo);
            Assert.Equal(new[] { "Tutulan", "Gönderilen" }, new[] { held, sent }.Select(i => History(list, i.ContentId).Last()["Title"]));
            Assert.Empty(Live(list, sent.ContentId));
        }

        [Fact]
        public void An_unknown_list_is_not_found_on_add_update_or_delete()
        {
            // The list is looked up by table name; an unknown name gives the same "not found"
            // alert to all three calls.
            var add = ListManager.AddAndApproveListItem("YokBöyleListe", null, Db.Turkish, Values("Yok", "Özet"), Db.Admin, null);
            var update = ListManager.UpdateAndApproveListItem("YokBöyleListe", Guid.NewGuid(), Db.Turkish, Values("Yok", "Özet"), Db.Admin, null);
            var delete = ListManager.DeleteAndApproveListItem("YokBöyleListe", Guid.NewGuid(), Db.Admin);

            Assert.Equal(new[] { "Liste Bulunamadı", "Liste Bulunamadı", "Liste Bulunamadı" }, new[] { add.Alerts, update.Alerts, delete.Alerts }.Select(a => a.Single().Message));
            Assert.DoesNotContain(ResultType.Success, new[] { add.ResultType, update.ResultType, delete.ResultType });
        }

        [Fact]
        public void Only_the_holder_of_a_task_or_a_user_of_its_step_may_work_on_an_item()
        {
            var list = NewList();
            var held = Insert(list, Values("Tutulan", "Özet"));
            var live = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, Values("Yayında", "Özet"), Db.Admin, null);

            // The four states: the administrator holds the task; the editor is suited but someone
            // else holds it; the live item has no one assigned; and with no content the editor has
            // nothing to do.
            Assert.Equal(ListItemTaskStatus.UserIsSuitedContentIsAssignedToUser, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, held.ContentId, Db.Admin));
            Assert.Equal(ListItemTaskStatus.UserIsSuitedContentIsAssignedToSomebodyElse, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, held.ContentId, Editor.Id));
            Assert.Equal(ListItemTaskStatus.UserIsSuitedContentIsNotAssignedToAnyone, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, live.ContentId, Db.Admin));
            Assert.Equal(ListItemTaskStatus.UserIsNotSuitedNoThingToDo, TaskManager.GetListItemTaskStatusByListIdContentIdUserId(list.Id, null, Editor.Id));
            // The editor's role has no step on this one-step list, so even a new item is refused.
            Assert.Equal("WorkFlow tanımında bu task için yetkiniz bulunmamaktadır.", Insert(list, Values("Yeni", "Özet"), user: Editor).Alerts.Single().Message);
            Assert.Equal("Üzerinize almadığınız bir kayda ekleyemezsiniz.", Insert(list, Values("New", "Summary"), held.ContentId, Db.English, Editor).Alerts.Single().Message);
            Assert.StartsWith("Üzerinize almadığınız bir kaydı değiştirip", ListManager.UpdateListItem(list.Id, held.ContentId, Db.Turkish, Values("X", "Özet"), Editor, null).Alerts.Single().Message);
            Assert.Equal("Üzerinize almadığınız bir kaydı silemezsiniz.", ListManager.DeleteListItemSiteLanguage(list.Id, held.ContentId, Db.Turkish, Editor.Id).Alerts.Single().Message);
            // These refusals come back with ResultType.Giriş and not with an alert message.
            Assert.Equal(ResultType.Giriş, ListManager.RejectListItem(list.Id, held.ContentId, Editor.Id).ResultType);
            Assert.Equal(ResultType.Giriş, ListManager.UnPublishListItem(list.Id, live.ContentId, Editor.Id).ResultType);
            Assert.Equal(ResultType.Giriş, ListManager.DeleteListItem(list.Id, held.ContentId, Db.Admin).ResultType);
            // The held item still has one version with its first title, and the live item keeps
            // its row.
            Assert.Equal(new[] { "Tutulan" }, History(list, held.ContentId).Select(r => r["Title"]));
            Assert.Single(Live(list, live.ContentId));
        }

        [Fact]
        public void A_taken_unique_value_is_refused_or_given_a_numbered_suffix()
        {
            var plain = NewList();
            var uniquified = NewList(uniquify: true);
            ListManager.AddAndApproveListItem(plain.TableName, null, Db.Turkish, Values("Bir", "Özet", "K1"), Db.Admin, null);
            ListManager.AddAndApproveListItem(uniquified.TableName, null, Db.Turkish, Values("Bir", "Özet", "K1"), Db.Admin, null);

            var refused = Insert(plain, Values("İki", "Özet", "K1"));
            var suffixed = Insert(uniquified, Values("İki", "Özet", "K1"));

            Assert.Equal("Kod Unique değer olmalı", refused.Alerts.Single().Message);
            Ok(suffixed.ResultType, suffixed.Alerts);
            // The unique-value option adds a hyphen and five digits to a taken value, so "K1"
            // becomes something like "K1-01234".
            Assert.Matches("^K1-[0-9]{5}$", (string)History(uniquified, suffixed.ContentId).Single()["Code"]);

            // With MaxLength 4, "K1-" leaves room for a single digit. Live rows holding K1-0 to
            // K1-9 take every one-digit suffix, so no new value can be made.
            Db.Sql("UPDATE [ListColumn] SET [MaxLength] = 4 WHERE [ListId] = @p0 AND [FieldName] = 'Code'", uniquified.Id);
            for (var digit = 0; digit < 10; digit++)
                Db.Sql("INSERT INTO [" + uniquified.TableName + "] ([ContentId], [SiteLanguageId], [Title], [Code]) VALUES (@p0, @p1, 'Dolu', @p2)", Guid.NewGuid(), Db.Turkish, "K1-" + digit);
            Assert.Equal("Kod Unique değer üretilemedi", Insert(uniquified, Values("Üç", "Özet", "K1")).Alerts.Single().Message);
        }

        [Fact]
        public void Passwords_are_stored_hashed_and_kept_when_left_empty()
        {
            var list = NewList();
            var values = Values("Gizli", "Özet");
            // The value is typed in plain text, and the version row should hold its MD5 hash.
            values["Secret"] = "parola1";
            var added = Insert(list, values);
            var english = Values("Secret", "Summary");
            english["Secret"] = "";
            // An empty password in the second language keeps the stored hash, so both languages
            // hold the first password's hash.
            Ok(Insert(list, english, added.ContentId, Db.English).ResultType, new List<Alert>());
            Assert.All(History(list, added.ContentId), r => Assert.Equal(Md5("parola1"), r["Secret"]));

            english["Title"] = "Still secret";
            Ok(ListManager.UpdateListItem(list.Id, added.ContentId, Db.English, english, Admin, null).ResultType, new List<Alert>());
            Assert.Equal(Md5("parola1"), History(list, added.ContentId).Last()["Secret"]);
            english["Secret"] = "parola2";
            ListManager.UpdateListItem(list.Id, added.ContentId, Db.English, english, Admin, null);
            // The two inserts wrote 3 rows and the first update 2, one per language, so the rows
            // from index 5 on are from the second update and carry the new hash.
            Assert.All(History(list, added.ContentId).Skip(5), r => Assert.Equal(Md5("parola2"), r["Secret"]));
        }

        [Fact]
        public void Defaults_fill_empty_fields_and_shared_columns_follow_the_last_saved_language()
        {
            var list = NewList();
            var values = Values("", "Özet");
            // The empty Title is filled with a default written back into this same collection,
            // which the later assertions read.
            var added = Insert(list, values);
            Insert(list, Values("English", "Summary"), added.ContentId, Db.English);
            var before = History(list, added.ContentId).Length;
            var update = Values("Türkçe", "Yeni özet");
            update["Price"] = "99.90";

            Ok(ListManager.UpdateListItem(list.Id, added.ContentId, Db.Turkish, update, Admin, null).ResultType, new List<Alert>());

            var first = History(list, added.ContentId)[0];
            // The default title parses as a time within the last minute.
            Assert.InRange(DateTime.Parse(values["Title"]), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.NotEmpty((string)first["Title"]);
            Assert.Equal(new BLL.Helpers.ConvertHelper().ConvertToFriendlyUrl(values["Title"]), first["Slug"]);
            var rows = History(list, added.ContentId).Skip(before).ToDictionary(r => (Guid)r["SiteLanguageId"]);
            // The price saved with the Turkish update also appears on the English row, while the
            // English summary, which is per language, stays as it was.
            Assert.Equal(99.90m, rows[Db.English]["Price"]);
            Assert.Equal("Summary", rows[Db.English]["Summary"]);
            Assert.Equal("turkce", rows[Db.Turkish]["Slug"]);
            Assert.Equal(Db.Admin, rows[Db.English]["UpdatedBy"]);
        }

        [Fact]
        public void Content_records_are_inserted_read_and_updated()
        {
            // A new content with nothing but IsLive set, used to check a round trip through update
            // and read.
            var content = ListManager.InsertContent(new ContentViewModel { IsLive = false });
            var bundle = Guid.NewGuid();
            content.IsLive = true;
            content.LiveBundleGuid = bundle;

            var updated = ListManager.UpdateContent(content);

            Assert.True(updated.IsLive);
            Assert.Equal(bundle, ListManager.GetContentById(content.Id).LiveBundleGuid);
            // An unknown id gives null and not an exception.
            Assert.Null(ListManager.GetContentById(Guid.NewGuid()));
        }
    }
}
