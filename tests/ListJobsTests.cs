/*
 * Exercises the list manager end to end against a real database: finding and paging list
 * definitions, creating lists and their columns, and keeping relations, role permissions and
 * workflow steps. ListJobRows holds the insert helpers the tests share: lists, roles, users with
 * roles, permission grants, approved items and column models. Each test class calls Db.Ready in
 * its constructor, and xUnit builds a new instance per test, so it runs before every test. Table
 * names start with a Db.Unique prefix, and the filter assertions rely on that prefix matching only
 * the lists the test itself made.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using BLL;
using MCMS.Common.Exceptions;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Xunit;
using static BLL.ListManager;

namespace Tests
{
    static class ListJobRows
    {
        /// <summary>
        /// Inserts a list of Type 1 owned by the admin user. A later test shows such a list gets no
        /// Value column, and that reusing a taken table name throws.
        /// </summary>
        internal static ListViewModel List(string table, string title = "Liste") =>
            InsertList(new ListViewModel { Title = title, TableName = table, Type = 1, IsActive = true, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now });

        /// <summary>
        /// Returns only the new role's Id. The slug comes from Db.Unique, which lets a test create
        /// several roles.
        /// </summary>
        internal static Guid Role() => RoleManager.InsertRole(new RoleViewModel { Name = "R", Slug = Db.Unique("r"), IsActive = true }).Id;

        /// <summary>
        /// Creates a user and links it to each given role in order. With no roles, the user holds
        /// no permission at all, which the paging test uses for its empty case.
        /// </summary>
        internal static Guid User(params Guid[] roles)
        {
            var user = UserManager.Insert(new UserViewModel { Title = "U", Slug = Db.Unique("u"), IsActive = true }).Id;
            foreach (var role in roles)
                UserManager.InsertUserRole(new UserRoleViewModel { UserId = user, RoleId = role, CreateDate = DateTime.Now });
            return user;
        }

        /// <summary>
        /// change and delete default to false, so Grant(list, role, false) stores a row that grants
        /// nothing. Paging treats such a row the same as no row.
        /// </summary>
        internal static ListPermissionViewModel Grant(int list, Guid role, bool read, bool change = false, bool delete = false) =>
            InsertListPermission(new ListPermissionViewModel { ListId = list, RoleId = role, AllowRead = read, AllowChange = change, AllowDelete = delete });

        /// <summary>
        /// pairs is read as alternating field names and values, so its length must be even. For
        /// example, "Title","Spor","Value","S" becomes Title=Spor and Value=S. The item is added
        /// and approved in one call as the admin user.
        /// </summary>
        internal static InsertResult Item(ListViewModel list, Guid language, params string[] pairs)
        {
            var values = new NameValueCollection();
            for (var i = 0; i < pairs.Length; i += 2)
                values.Add(pairs[i], pairs[i + 1]);
            return AddAndApproveListItem(list.TableName, null, language, values, Db.Admin, null);
        }

        /// <summary>
        /// Builds a column model without saving it. UpdateListColumns does the saving. SortOrder is
        /// fixed at 6 for every column made here.
        /// </summary>
        internal static ListColumnViewModel Column(int list, string name, int type) =>
            new ListColumnViewModel { ListId = list, FieldName = name, Title = name, Type = type, SortOrder = 6, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now, UpdateDate = DateTime.Now };
    }

    public class FindingAndPagingListsTests
    {
        public FindingAndPagingListsTests() { Db.Ready(); }

        [Fact]
        public void Finds_lists_by_filter_name_id_and_all()
        {
            var p = Db.Unique("F");
            var a = ListJobRows.List(p + "a", "Haber");
            var b = ListJobRows.List(p + "b", "Duyuru");

            // With an empty title filter, both lists come back, in insert order.
            Assert.Equal(new[] { a.Id, b.Id }, GetListByFilter(p, "").Select(l => l.Id));
            Assert.Equal(a.Id, GetListByListName(p + "a").Id);
            Assert.Equal(p + "b", GetListById(b.Id).TableName);
            Assert.Equal(2, GetAllList().Count(l => l.TableName.StartsWith(p)));
        }

        [Fact]
        public void Filters_are_case_blind_prefixes_and_unknown_names_give_empty_models()
        {
            var p = Db.Unique("G");
            var a = ListJobRows.List(p + "a", "Haber");
            var b = ListJobRows.List(p + "b", "Duyuru");

            // The lower-cased table prefix still matches, and "DUY" matches the title "Duyuru". So
            // both filters ignore case.
            Assert.Equal(b.Id, GetListByFilter(p.ToLower(), "DUY").Single().Id);
            // "uyuru" sits inside "Duyuru" but does not start it, so the title filter matches
            // prefixes only.
            Assert.Empty(GetListByFilter(p, "uyuru"));
            // A null table filter does not narrow the result, so a list made here is among all the
            // lists.
            Assert.Contains(GetListByFilter(null, ""), l => l.Id == a.Id);
            // "Haber" is a title, not a table name, so the lookup finds nothing. It returns a
            // model with Id 0 rather than null, as GetListById does for an unknown id.
            Assert.Equal(0, GetListByListName("Haber").Id);
            Assert.Equal(0, GetListById(-1).Id);
        }

        [Fact]
        public void Pages_the_lists_a_users_roles_may_read_change_or_delete()
        {
            var p = Db.Unique("P");
            var lists = Enumerable.Range(0, 3).Select(i => ListJobRows.List(p + i)).ToArray();
            Guid r1 = ListJobRows.Role(), r2 = ListJobRows.Role();
            ListJobRows.Grant(lists[0].Id, r1, true);
            ListJobRows.Grant(lists[1].Id, r2, false, change: true);

            // r1 may read list 0 and r2 may change list 1, while list 2 has no grant. The user
            // holds both roles, so the page is lists 0 and 1.
            var page = GetPagedListByFilter(p, "", 1, 10, ListJobRows.User(r1, r2));

            Assert.Equal(new[] { lists[0].Id, lists[1].Id }, page.Select(l => l.Id));
        }

        [Fact]
        public void A_page_counts_a_list_once_and_leaves_out_lists_without_a_granted_right()
        {
            var p = Db.Unique("Q");
            var lists = Enumerable.Range(0, 4).Select(i => ListJobRows.List(p + i)).ToArray();
            Guid r1 = ListJobRows.Role(), r2 = ListJobRows.Role();
            ListJobRows.Grant(lists[0].Id, r1, true);
            ListJobRows.Grant(lists[0].Id, r2, false, change: true);
            ListJobRows.Grant(lists[1].Id, r2, false, delete: true);
            ListJobRows.Grant(lists[2].Id, r1, false);
            var user = ListJobRows.User(r1, r2);

            // The user can reach list 0 twice (read through r1, change through r2) and list 1 by
            // delete. List 2 has an all-false grant and list 3 has none. That leaves 2 lists, so
            // page 2 of size 1 holds only list 1.
            var page = GetPagedListByFilter(p, "", 2, 1, user);

            Assert.Equal(lists[1].Id, page.Single().Id);
            Assert.Equal(2, page.TotalCount);
            // A user with no roles, and a user whose role has no grants, both get an empty page.
            Assert.Empty(GetPagedListByFilter(p, "", 1, 10, ListJobRows.User()));
            Assert.Empty(GetPagedListByFilter(p, "", 1, 10, ListJobRows.User(ListJobRows.Role())));
        }
    }

    public class CreatingAndChangingListsTests
    {
        public CreatingAndChangingListsTests() { Db.Ready(); }

        [Fact]
        public void Creates_a_list_with_its_tables_system_columns_and_relations()
        {
            var list = ListItemFlowTests.NewList(3);

            Assert.True(list.Id > 0);
            // Ordering by SortOrder and then by Id gives the expected order of the system columns.
            // Value appears here because NewList(3) was used.
            Assert.Equal(new[] { "Id", "ContentId", "SiteLanguageId", "Title", "Slug", "Value", "CreatedBy", "CreateDate", "UpdatedBy", "UpdateDate" },
                GetListColumnsByListId(list.Id).OrderBy(c => c.SortOrder).ThenBy(c => c.Id).Select(c => c.FieldName));
            // Three of the system columns come with relations: the language column to
            // SiteLanguage, and both author columns to User.
            Assert.Equal(new[] { "SiteLanguageId:SiteLanguage", "CreatedBy:User", "UpdatedBy:User" },
                GetListRelationByListId(list.Id).Select(r => r.ListColumnName + ":" + r.RelatedListTableName));
            var added = ListJobRows.Item(list, Db.Turkish, "Title", "Spor", "Value", "S");
            Assert.Equal(ResultType.Success, added.ResultType);
            // The stored item is read back by its ContentId and language, and each field is
            // indexed by name.
            Assert.Equal("S", GetListItemByListIdContentIdSitelanguageId(list.Id, added.ContentId, Db.Turkish)["Value"]);
        }

        [Fact]
        public void Only_a_LookUp_list_has_Value_and_a_taken_table_name_is_refused()
        {
            var list = ListJobRows.List(Db.Unique("N"));

            Assert.DoesNotContain(GetListColumnsByListId(list.Id), c => c.FieldName == "Value");
            // The second insert reuses the table name and throws McmsException. The filter still
            // finds exactly one list, so the failed insert left no list row.
            Assert.Throws<McmsException>(() => ListJobRows.List(list.TableName));
            Assert.Single(GetListByFilter(list.TableName, ""));
        }

        [Fact]
        public void Updates_a_list_and_gives_an_empty_model_for_none()
        {
            var list = ListJobRows.List(Db.Unique("U"));
            list.Title = "Yeni";
            list.IsReadOnly = true;

            Assert.Equal("Yeni", UpdateList(list).Title);
            Assert.True(GetListById(list.Id).IsReadOnly);
            // Passing null returns an empty model with Id 0 instead of throwing.
            Assert.Equal(0, UpdateList(null).Id);
        }

        [Fact]
        public void Adds_and_reads_list_columns()
        {
            var list = ListItemFlowTests.NewList();
            var colour = ListJobRows.Column(list.Id, "Renk", 8);
            colour.IsUnLimited = true;

            // Saves two new columns in one call and reports true on success.
            Assert.True(UpdateListColumns(new List<ListColumnViewModel> { ListJobRows.Column(list.Id, "Adet", 21), colour }));

            var count = GetListColumnsByListId(list.Id).Single(c => c.FieldName == "Adet");
            // Type 21 maps to int as the column's data type.
            Assert.Equal(typeof(int), count.ColumnDataType);
            Assert.Equal("Renk", GetListColumnByListIdByTypeId(list.Id, 8).Single().FieldName);
            // IsUnLimited set on the model survives all three read paths: by list, by type and by
            // table and field name.
            Assert.True(GetListColumnsByListId(list.Id).Single(c => c.FieldName == "Renk").IsUnLimited);
            Assert.True(GetListColumnByListIdByTypeId(list.Id, 8).Single().IsUnLimited);
            Assert.True(GetListColumnByListNameFieldName(list.TableName, "Renk").IsUnLimited);
            Assert.Equal(count.Id, GetListColumnByListNameFieldName(list.TableName, "Adet").Id);
            Assert.Equal("Adet", GetListColumnById(count.Id).FieldName);
            var added = ListJobRows.Item(list, Db.Turkish, "Title", "Kalem", "Adet", "7", "Renk", "kırmızı");
            var item = GetListItemByListIdContentIdSitelanguageId(list.Id, added.ContentId, Db.Turkish);
            // The item values come back as strings, so the value given as "7" reads back as "7".
            Assert.Equal(new[] { "7", "kırmızı" }, new[] { item["Adet"], item["Renk"] });
        }

        [Fact]
        public void Columns_of_unknown_type_are_left_out_known_ones_change_and_missing_ones_are_empty()
        {
            var list = ListItemFlowTests.NewList();
            UpdateListColumns(new List<ListColumnViewModel> { ListJobRows.Column(list.Id, "Eski", 99) });

            var columns = GetListColumnsByListId(list.Id);
            // The type 99 column is stored, since the lookup by type finds it, but
            // GetListColumnsByListId leaves it out.
            Assert.DoesNotContain(columns, c => c.FieldName == "Eski");
            Assert.Equal("Eski", GetListColumnByListIdByTypeId(list.Id, 99).Single().FieldName);
            Assert.Equal(typeof(DateTime), columns.Single(c => c.FieldName == "CreateDate").ColumnDataType);
            // Type 22 covers both date system columns and maps to DateTime.
            Assert.Equal(new[] { "CreateDate", "UpdateDate" }, GetListColumnByListIdByTypeId(list.Id, 22).Select(c => c.FieldName));
            var title = columns.Single(c => c.FieldName == "Title");
            title.Title = "Ad";
            // Passing a column that already has an Id changes it in place rather than adding a new
            // one.
            UpdateListColumns(new List<ListColumnViewModel> { title });
            Assert.Equal("Ad", GetListColumnById(title.Id).Title);
            // The two lookups differ on a miss: by name they give a model with Id 0, and by id
            // they give null.
            Assert.Equal(0, GetListColumnByListNameFieldName(list.TableName, "Yok").Id);
            Assert.Null(GetListColumnById(-1));

            // A column the tables refuse leaves no row; a renamed column is renamed in both tables.
            Func<object> rows = () => Db.Sql("SELECT COUNT(*) FROM [ListColumn] WHERE [ListId] = @p0", list.Id).Rows[0][0];
            var before = rows();
            // Adding a second Title column fails, and the row count must equal the count taken
            // before the call.
            Assert.ThrowsAny<Exception>(() => UpdateListColumns(new List<ListColumnViewModel> { ListJobRows.Column(list.Id, "Title", 1) }));
            Assert.Equal(before, rows());
            UpdateListColumns(new List<ListColumnViewModel> { ListJobRows.Column(list.Id, "Code", 1) });
            var code = GetListColumnsByListId(list.Id).Single(c => c.FieldName == "Code");
            code.FieldName = "ProductCode";
            code.IsGrid = true;
            // Renames Code to ProductCode, and IsGrid marks the column for the item query below.
            UpdateListColumns(new List<ListColumnViewModel> { code });
            ListJobRows.Item(list, Db.Turkish, "Title", "Kalem", "ProductCode", "K-1");
            var row = GetListItemsByListIdFieldNames(list.Id, new Dictionary<string, object>(), "", 0, 10, 1, Db.Turkish).Rows[0];
            // The query names its result columns "Field_" plus the column Id. So the value written
            // under the new field name is read through the column's unchanging Id.
            Assert.Equal("K-1", row["Field_" + code.Id]);
        }
    }

    public class ListRelationsPermissionsAndWorkflowsTests
    {
        public ListRelationsPermissionsAndWorkflowsTests() { Db.Ready(); }

        [Fact]
        public void Inserts_updates_reads_and_deletes_a_relation()
        {
            var list = ListJobRows.List(Db.Unique("R"));
            var city = ListJobRows.List(Db.Unique("S"));
            // The relation hangs off the Slug system column, whose Id is looked up by table and
            // field name.
            var column = GetListColumnByListNameFieldName(list.TableName, "Slug");

            var relation = InsertListRelation(new ListRelationViewModel { ListId = list.Id, ListColumnId = column.Id, RelatedListId = city.Id });
            Assert.Contains(GetListRelationByListId(list.Id), r => r.Id == relation.Id && r.ListColumnName == "Slug" && r.RelatedListTableName == city.TableName);
            // Re-pointing the relation to list id 2 makes its related table name read "User", so
            // the name is resolved from the related list at read time.
            relation.RelatedListId = 2;
            UpdateListRelation(relation);
            Assert.Equal("User", GetListRelationByListId(list.Id).Single(r => r.Id == relation.Id).RelatedListTableName);
            Assert.Contains(GetAllListRelation(), r => r.Id == relation.Id && r.RelatedListId == 2);
            // Deleting returns the number of rows removed, here 1.
            Assert.Equal(1, DeleteListRelation(relation.Id));
            Assert.DoesNotContain(GetAllListRelation(), r => r.Id == relation.Id);
        }

        [Fact]
        public void Foreign_key_values_are_the_related_items_in_the_given_language()
        {
            var city = ListItemFlowTests.NewList();
            var ankara = ListJobRows.Item(city, Db.Turkish, "Title", "Ankara");
            ListJobRows.Item(city, Db.Turkish, "Title", "Bursa");
            ListJobRows.Item(city, Db.English, "Title", "London");

            // The language is given by its code. Only the two Turkish items come back, in insert
            // order, keyed by ContentId and valued by Title.
            var values = GetForeignKeyValuesByListName(city.TableName, "tr");

            Assert.Equal(new[] { "Ankara", "Bursa" }, values.Select(v => v.Value));
            Assert.Equal(ankara.ContentId, values[0].Key);
            Assert.Equal("London", GetForeignKeyValuesByListName(city.TableName, "en").Single().Value);
            // An unknown table name gives an empty result, not an exception.
            Assert.Empty(GetForeignKeyValuesByListName("Yok", "tr"));
        }

        [Fact]
        public void Inserts_reads_updates_and_deletes_permissions()
        {
            var list = ListJobRows.List(Db.Unique("Y"));
            var role = ListJobRows.Role();
            var first = ListJobRows.Grant(list.Id, Db.AdminRole, true);
            var second = ListJobRows.Grant(list.Id, role, true);

            // Permissions for a list come back in insert order.
            Assert.Equal(new[] { first.Id, second.Id }, GetListPermissionByListId(list.Id).Select(p => p.Id));
            Assert.Contains(GetAllPermissions(), p => p.Id == second.Id && p.RoleId == role);
            second.AllowDelete = true;
            // Updating an existing permission returns a non-null result.
            Assert.NotNull(UpdateListPermission(second));
            Assert.True(GetListPermissionById(second.Id).AllowDelete);
            Assert.Equal(1, DeleteListPermission(first.Id));
            Assert.Null(GetListPermissionById(first.Id));
            // Removes a permission by passing its model rather than its id, and returns the count
            // removed.
            Assert.Equal(1, DeleteListPermissionModel(second));
            Assert.Empty(GetListPermissionByListId(list.Id));
            // Once the row is gone, the update returns null.
            Assert.Null(UpdateListPermission(second));
        }

        [Fact]
        public void Keeps_workflow_steps_and_walks_them_by_order()
        {
            var list = ListJobRows.List(Db.Unique("W"));
            Guid a = ListJobRows.Role(), b = ListJobRows.Role(), c = ListJobRows.Role();
            // The steps are inserted in the order 3, 1, 2. The read below returns them sorted by
            // Order.
            var third = InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Yayın", RoleId = c, Order = 3 });
            var first = InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Yazı", RoleId = a, Order = 1 });
            var second = InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Edit", RoleId = b, Order = 2 });

            Assert.Equal(new[] { first.Id, second.Id, third.Id }, GetListWorkflowsByListId(list.Id).Select(w => w.Id));
            second.Title = "Editör";
            Assert.Equal("Editör", UpdateListWorkflow(second).Title);
            Assert.Equal(b, GetListWorkflowById(second.Id).RoleId);
            // GetNextWorkflow returns the role Guid of the next step. GetPrevWorkflow and
            // GetFirstWorkflow return whole step models.
            Assert.Equal(c, GetNextWorkflow(list.Id, b));
            Assert.Equal(first.Id, GetPrevWorkflow(list.Id, b).Id);
            Assert.Equal(a, GetFirstWorkflow(list.Id).RoleId);
            Assert.Equal(1, DeleteListWorkflow(first.Id));
            Assert.Null(GetListWorkflowById(first.Id));
        }

        [Fact]
        public void The_chain_has_no_step_before_the_first_after_the_last_or_for_another_role()
        {
            var list = ListJobRows.List(Db.Unique("V"));
            Guid a = ListJobRows.Role(), b = ListJobRows.Role();
            InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, RoleId = b, Order = 2 });
            InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, RoleId = a, Order = 1 });

            // a is at Order 1 and b at Order 2, so the step after a belongs to b.
            Assert.Equal(b, GetNextWorkflow(list.Id, a));
            // A role whose step is last gets Guid.Empty, and so does a role with no step in the
            // chain.
            Assert.Equal(Guid.Empty, GetNextWorkflow(list.Id, b));
            Assert.Equal(Guid.Empty, GetNextWorkflow(list.Id, Db.AdminRole));
            // Asking for the step before the first, or before a role that is not in the chain,
            // gives null.
            Assert.Null(GetPrevWorkflow(list.Id, a));
            Assert.Null(GetPrevWorkflow(list.Id, Db.AdminRole));
            // An unknown list id has no first step.
            Assert.Null(GetFirstWorkflow(-1));
        }
    }
}
