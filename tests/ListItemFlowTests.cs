/*
 * Runs one list item end to end: it builds a list with a single workflow step for the
 * administrator's role, adds and approves an item in one call, and checks that the item is live
 * and comes back in the grid. Db.Ready in the constructor creates the database and sets the
 * request context that the manager calls need.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using BLL;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Xunit;

namespace Tests
{
    public class ListItemFlowTests
    {
        public ListItemFlowTests()
        {
            Db.Ready();
        }

        /// <summary>
        /// A list with a one-step workflow for the administrator's role.
        /// </summary>
        internal static ListViewModel NewList(int type = 1)
        {
            // Db.Unique gives each list its own table name, so tests on the shared database do not
            // collide.
            var list = ListManager.InsertList(new ListViewModel { Title = "Liste", TableName = Db.Unique("L"), Type = type, IsActive = true, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now });
            // The step's role is the administrator's, so Db.Admin can approve at order 1 and
            // add-and-approve publishes at once.
            ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = list.Id, Title = "Onay", RoleId = Db.AdminRole, Order = 1 });
            return list;
        }

        [Fact]
        public void An_item_added_and_approved_is_live_and_comes_back_in_the_grid()
        {
            var list = NewList();

            // No files are posted (the last argument is null), and the item is approved in the
            // same call.
            var added = ListManager.AddAndApproveListItem(list.TableName, null, Db.Turkish, new NameValueCollection { { "Title", "İlk Haber" } }, Db.Admin, null);

            Assert.Equal(ResultType.Success, added.ResultType);
            Assert.True(ListManager.GetContentById(added.ContentId).IsLive);
            // Empty filters and no sort order, rows 0 to 10, live items only (1), Turkish.
            var grid = ListManager.GetListItemsByListIdFieldNames(list.Id, new Dictionary<string, object>(), "", 0, 10, 1, Db.Turkish);
            var row = grid.Rows.Cast<DataRow>().Single();
            Assert.Equal(added.ContentId, row["ContentId"]);
            Assert.Contains("İlk Haber", row.ItemArray);
        }
    }
}
