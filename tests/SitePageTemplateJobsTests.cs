/*
 * Tests the BLL managers for site languages, pages and page plugins, the sitemap timestamp,
 * templates and the application record. xUnit builds a new instance for each test, so the
 * constructor reads the Turkish and English language ids before every test. Add and Tree stamp
 * those ids on the pages they insert. Tree builds a fresh seven-page fixture in two languages. Of
 * turns what a manager returns into a comma-joined string of that fixture's keys, so one string
 * compare checks both which pages came back and their order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using BLL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Site languages, the page tree with its plugins, the sitemap date, templates and the
    /// application settings.
    /// </summary>
    public class SitePageTemplateJobsTests
    {
        /// <summary>
        /// Ids of the languages whose slugs are "tr" and "en"; every page that Add or Tree inserts
        /// carries one of them as SiteLanguageId.
        /// </summary>
        private readonly int tr, en;

        public SitePageTemplateJobsTests()
        {
            Db.Ready();
            tr = SiteManager.GetSiteLanguagesBySlug("tr").Id;
            en = SiteManager.GetSiteLanguagesBySlug("en").Id;
        }

        /// <summary>
        /// Title and FullPath are both set to path, and a null parent makes a root page through
        /// parent?.Id; tests later read Id from the returned page, so the insert must hand back the
        /// stored row's Id.
        /// </summary>
        private static Page Add(string path, int language, Page parent, int order, bool active = true, bool published = true)
        {
            return PageManager.Insert(new Page { Title = path, FullPath = path, SiteLanguageId = language, ParentPageId = parent?.Id, Order = order, IsActive = active, IsPublished = published });
        }

        /// <summary>
        /// Turkish: r with the children b (unpublished), a (with the child aa) and c (inactive), in
        /// this order; English: e with the child e1.
        /// </summary>
        private Dictionary<string, Page> Tree()
        {
            // Every tree path starts with this root, so FullPath lookups reach only this call's
            // pages.
            var p = "/" + Db.Unique("p");
            var t = new Dictionary<string, Page>();
            t["r"] = Add(p, tr, null, 1);
            // The Order values differ from the insert order: r's children are inserted a, b, c but
            // have orders 3, 2, 4. Results sorted by Order therefore read b,a,c, while results in
            // insert order read a,b,c, and the asserts tell the two apart.
            t["a"] = Add(p + "/a", tr, t["r"], 3);
            t["b"] = Add(p + "/b", tr, t["r"], 2, published: false);
            t["c"] = Add(p + "/c", tr, t["r"], 4, active: false);
            t["aa"] = Add(p + "/a/aa", tr, t["a"], 5);
            // e has Order 2 and its child e1 has Order 1, so an English result sorted by Order
            // lists e1 before e.
            t["e"] = Add(p + "/en", en, null, 2);
            t["e1"] = Add(p + "/en/1", en, t["e"], 1);
            return t;
        }

        /// <summary>
        /// The keys of the tree's pages among the given ones, in their order.
        /// </summary>
        private static string Of(Dictionary<string, Page> tree, IEnumerable<PageViewModel> pages)
        {
            // Each returned view model maps to the key of the tree page with the same Id, in
            // result order. Rows from other tests match no key and add nothing. For example,
            // results [a, some other page, r] give "a,r".
            return string.Join(",", pages.SelectMany(v => tree.Where(t => t.Value.Id == v.Id).Select(t => t.Key)));
        }

        [Fact]
        public void Site_languages_are_found_by_id_slug_and_activity()
        {
            var title = Db.Unique("Dil");
            // A language with a NULL slug and IsActive 0; the lookups by an empty, blank or null
            // slug below are expected to find it by its title.
            Db.Sql("INSERT INTO [SiteLanguage] ([ContentId], [Title], [Slug], [IsActive]) VALUES (@p0, @p1, NULL, 0)", Guid.NewGuid(), title);

            Assert.Equal(Db.English, SiteManager.GetSiteLanguageById(en).ContentId);
            var active = SiteManager.GetActiveSiteLanguages().Select(l => l.Slug).ToList();
            Assert.Contains("tr", active);
            Assert.Contains("en", active);
            // The inactive NULL-slug row must not appear among the active languages.
            Assert.DoesNotContain(null, active);
            Assert.Equal(Db.Turkish, SiteManager.GetSiteLanguagesBySlug("tr").ContentId);
            Assert.Equal(title, SiteManager.GetSiteLanguagesBySlug("").Title);
            Assert.Equal(title, SiteManager.GetSiteLanguagesBySlug(" ").Title);
            Assert.Equal(title, SiteManager.GetSiteLanguagesBySlug(null).Title);
            // An unknown slug or id gives an empty object (Guid.Empty ContentId, Id 0), not null.
            Assert.Equal(Guid.Empty, SiteManager.GetSiteLanguagesBySlug("xx").ContentId);
            Assert.Equal(0, SiteManager.GetSiteLanguageById(-1).Id);
        }

        [Fact]
        public void A_language_or_user_added_through_its_list_without_IsActive_reads_back_inactive()
        {
            // Gives both the SiteLanguage and User lists a workflow step with Order 1 and role
            // Db.AdminRole before items are added and approved through them.
            foreach (var name in new[] { "SiteLanguage", "User" })
                ListManager.InsertListWorkflow(new ListWorkflowViewModel { ListId = ListManager.GetListByListName(name).Id, Title = "Onay", RoleId = Db.AdminRole, Order = 1 });
            var slug = Db.Unique("dil");
            // The same values serve both lists; neither carries IsActive, and the asserts expect
            // the stored rows to read back inactive.
            var values = new NameValueCollection { { "Title", slug }, { "Password", "x" } };

            ListManager.AddAndApproveListItem("SiteLanguage", null, Db.Turkish, values, Db.Admin, null);
            var user = ListManager.AddAndApproveListItem("User", null, Db.Turkish, values, Db.Admin, null);

            Assert.False(SiteManager.GetSiteLanguagesBySlug(slug).IsActive);
            Assert.False(SiteManager.GetSiteLanguageById(SiteManager.GetSiteLanguagesBySlug(slug).Id).IsActive);
            Assert.False(UserManager.GetUserByUserId(user.ContentId).IsActive);
        }

        [Fact]
        public void Pages_are_looked_up_in_the_tree_by_language_parent_and_path()
        {
            var t = Tree();

            // Both include unpublished b and leave out inactive c, so "active" here depends only
            // on IsActive. SiteManager lists them in insert order (r,a,b,aa), while PageManager
            // sorts by Order (1,2,3,5 gives r,b,a,aa).
            Assert.Equal("r,a,b,aa", Of(t, SiteManager.GetAllActiveBySiteLanguageId(tr)));
            Assert.Equal("r,b,a,aa", Of(t, PageManager.GetAllActiveBySiteLanguageId(tr)));
            // Counts r's direct children a, b and c, including inactive c, but not grandchild aa.
            Assert.Equal(3, SiteManager.GetCountPage(t["r"].Id));
            // a is expected, not b, although b has the lower Order (2 against 3); the first child
            // follows insert order.
            Assert.Equal(t["a"].Id, SiteManager.GetFirstChildPage(t["r"].Id).Id);
            Assert.Equal("r,a,b,aa,e,e1", Of(t, SiteManager.GetActivePages()));
            // Walks upward from aa, nearest parent first: a, then r.
            Assert.Equal("a,r", Of(t, SiteManager.GetParentPage(t["aa"].Id)));
            Assert.Equal("e1,e", Of(t, SiteManager.GetPageBySiteLanguageId(en)));
            Assert.Equal(t["aa"].Id, SiteManager.GetPageByFullPath(t["aa"].FullPath).Id);
            // Only the root pages r and e, one per language.
            Assert.Equal("r,e", Of(t, SiteManager.GetAllDomains()));
            Assert.Equal(t["b"].FullPath, PageManager.GetPageById(t["b"].Id).FullPath);
            // Direct children of r sorted by Order, inactive c included.
            Assert.Equal("b,a,c", Of(t, PageManager.GetChildPageByParentPageId(t["r"].Id)));
            Assert.Equal("b,a,c", Of(t, PageManager.GetChildPages(tr, t["r"].Id, Db.Admin)));
        }

        [Fact]
        public void Page_look_ups_give_empty_null_or_none_for_what_is_not_there()
        {
            var t = Tree();

            // A leaf has no first child; the result is an empty object with Id 0 rather than null.
            Assert.Equal(0, SiteManager.GetFirstChildPage(t["aa"].Id).Id);
            Assert.Equal(0, SiteManager.GetCountPage(t["aa"].Id));
            Assert.Empty(SiteManager.GetParentPage(t["r"].Id));
            Assert.Null(SiteManager.GetPageByFullPath(t["r"].FullPath + "/yok"));
            Assert.Null(PageManager.GetPageById(-1));
            // r's children are Turkish, so filtering on English leaves nothing.
            Assert.Equal("", Of(t, PageManager.GetChildPages(en, t["r"].Id, Db.Admin)));
            // A null parent selects root pages, and a null language does not filter by language;
            // giving en on the next line keeps only e.
            Assert.Equal("r,e", Of(t, PageManager.GetChildPages(null, null, Db.Admin)));
            Assert.Equal("e", Of(t, PageManager.GetChildPages(en, null, Db.Admin)));
        }

        [Fact]
        public void A_page_is_inserted_updated_and_deleted_with_its_direct_children()
        {
            var t = Tree();
            t["a"].Title = "A";

            // Update returns the same instance it was given.
            Assert.Same(t["a"], PageManager.Update(t["a"]));
            Assert.Equal("A", PageManager.GetPageById(t["a"].Id).Title);
            // Deleting r removes r and its direct child a, but grandchild aa survives, so deletion
            // goes only one level down.
            Assert.True(PageManager.Delete(t["r"]));
            Assert.Null(PageManager.GetPageById(t["r"].Id));
            Assert.Null(PageManager.GetPageById(t["a"].Id));
            Assert.NotNull(PageManager.GetPageById(t["aa"].Id));
        }

        [Fact]
        public void A_leaf_page_is_deleted_and_a_missing_one_is_neither_updated_nor_deleted()
        {
            var t = Tree();

            Assert.True(PageManager.Delete(t["e1"]));
            Assert.Null(PageManager.GetPageById(t["e1"].Id));
            // A second delete of the same page returns false, and updating a page that is gone
            // returns null.
            Assert.False(PageManager.Delete(t["e1"]));
            Assert.Null(PageManager.Update(t["e1"]));
        }

        [Fact]
        public void Plugins_and_their_properties_are_added_read_changed_and_removed()
        {
            var page = Tree()["a"];
            // Menü (Order 2) is inserted before Haber (Order 1), yet the read on the next asserts
            // lists first then second, so plugins come back sorted by Order.
            var second = PageManager.InsertPagePlugin(new PagePluginViewModel { PageId = page.Id, Name = "Menü", Order = 2 });
            var first = PageManager.InsertPagePlugin(new PagePluginViewModel { PageId = page.Id, Name = "Haber", Order = 1 });
            var p1 = PageManager.InsertPagePluginProperty(new PagePluginPropertyViewModel { PagePluginId = first.Id, Name = "Adet", Value = "5" });
            PageManager.InsertPagePluginProperty(new PagePluginPropertyViewModel { PagePluginId = first.Id, Name = "Başlık", Value = "Son" });

            Assert.Equal(new[] { first.Id, second.Id }, PageManager.GetPagePluginByPageId(page.Id).Select(p => p.Id));
            Assert.Equal("Menü", PageManager.GetPagePluginById(second.Id).Name);
            Assert.NotNull(PageManager.UpdatePagePlugin(new PagePlugin { Id = second.Id, PageId = page.Id, Name = "Alt Menü", Order = 3 }));
            Assert.Equal("Alt Menü", PageManager.GetPagePluginById(second.Id).Name);
            // Sorted here because the assert does not rely on the order properties come back in.
            Assert.Equal(new[] { "Adet", "Başlık" }, PageManager.GetPagePluginProperty(first.Id).Select(p => p.Name).OrderBy(n => n));
            // The property was inserted without an UpdateDate, yet it reads back within a minute
            // of now.
            Assert.True((DateTime.Now - PageManager.GetPagePluginPropertyById(p1.Id).UpdateDate).TotalMinutes < 1);
            Assert.NotNull(PageManager.UpdatePagePluginProperty(new PagePluginProperty { Id = p1.Id, PagePluginId = first.Id, Name = "Adet", Value = "10", UpdateDate = DateTime.Now }));
            Assert.Equal("10", PageManager.GetPagePluginPropertyById(p1.Id).Value);
            Assert.True(PageManager.DeletePagePlugşn(second));
            Assert.Equal(new[] { first.Id }, PageManager.GetPagePluginByPageId(page.Id).Select(p => p.Id));
        }

        [Fact]
        public void Missing_plugins_and_properties_read_empty_and_are_neither_updated_nor_deleted()
        {
            // Missing ids give objects with Id 0 or an empty list, an update of a missing row
            // gives null, and a delete gives false.
            Assert.Equal(0, PageManager.GetPagePluginById(-1).Id);
            Assert.Equal(0, PageManager.GetPagePluginPropertyById(-1).Id);
            Assert.Empty(PageManager.GetPagePluginProperty(-1));
            Assert.Null(PageManager.UpdatePagePlugin(new PagePlugin { Id = -1, Name = "x" }));
            Assert.Null(PageManager.UpdatePagePluginProperty(new PagePluginProperty { Id = -1, UpdateDate = DateTime.Now }));
            Assert.False(PageManager.DeletePagePlugşn(new PagePluginViewModel { Id = -1 }));
        }

        [Fact]
        public void The_sitemap_date_is_the_time_of_the_last_page_change()
        {
            Page page = null;
            // The three actions run in order and share page: the insert assigns it, then the
            // update and the delete use it.
            foreach (Action change in new Action[] { () => page = Add("/" + Db.Unique("s"), tr, null, 1), () => PageManager.Update(page), () => PageManager.Delete(page) })
            {
                // Resets the stored value to a fixed date before each action, so the range check
                // only passes if that action rewrote it.
                Db.Sql("UPDATE [SiteMapLastUpdate] SET [LastUpdate] = @p0", new DateTime(2026, 3, 4));
                // A one-second margin on both sides allows for clock resolution between the test
                // and the stored value.
                var before = DateTime.Now.AddSeconds(-1);
                change();
                Assert.InRange(SiteManager.GetSiteMapLastUpdate().LastUpdate, before, DateTime.Now.AddSeconds(1));
            }
        }

        [Fact]
        public void A_template_is_saved_with_its_areas_and_data_then_saved_again_changed()
        {
            var template = new TemplatesView { Name = Db.Unique("Şablon") };
            // SaveTemplate sets template.Id, which the reads below use; areas come back in the
            // order they were given.
            TemplateManager.SaveTemplate(template, new List<TemplateAreaView> { new TemplateAreaView { Name = "Üst" }, new TemplateAreaView { Name = "Alt" } },
                new List<TemplateDatasView> { new TemplateDatasView { Name = "Renk", Value = "Mavi" }, new TemplateDatasView { Name = "Yazı", Value = "Arial" } });
            Assert.Equal(new[] { "Üst", "Alt" }, TemplateManager.GetTemplateArea(template.Id).Select(a => a.Name));

            // The second save passes only the first area but both data rows. The area list is then
            // just "Baş" (Alt is gone), and the data rows keep their names with the changed value.
            var areas = TemplateManager.GetTemplateArea(template.Id).Take(1).ToList();
            var datas = TemplateManager.GetTemplateData(template.Id);
            template.Name += " 2";
            areas[0].Name = "Baş";
            datas[0].Value = "Kırmızı";
            TemplateManager.SaveTemplate(template, areas, datas);

            Assert.Equal(template.Name, TemplateManager.GetTemplate(template.Id).Name);
            Assert.Equal(new[] { "Baş" }, TemplateManager.GetTemplateArea(template.Id).Select(a => a.Name));
            Assert.Equal(new[] { "Renk=Kırmızı", "Yazı=Arial" }, TemplateManager.GetTemplateData(template.Id).Select(d => d.Name + "=" + d.Value));
            // An unknown template id gives null, and its area and data lists are empty.
            Assert.Null(TemplateManager.GetTemplate(-1));
            Assert.Empty(TemplateManager.GetTemplateArea(-1));
            Assert.Empty(TemplateManager.GetTemplateData(-1));
        }

        [Fact]
        public void The_application_settings_are_read_and_updated()
        {
            var application = ApplicationManager.GetApplication();
            application.Name = Db.Unique("Site");

            // Update returns the same instance when the row exists, and null for an unknown Id.
            Assert.Same(application, ApplicationManager.Update(application));
            Assert.Equal(application.Name, ApplicationManager.GetApplication().Name);
            Assert.Null(ApplicationManager.Update(new ApplicationViewModel { Id = -1, Name = "x" }));
        }
    }
}
