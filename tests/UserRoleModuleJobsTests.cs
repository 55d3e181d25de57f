/*
 * Tests UserManager log-on, account and user lookups and user roles, RoleManager with its soft
 * delete and slug check, and ModuleManager with its parent–child tree and module–role links.
 * Passwords are hashed with the FormsAuthentication MD5 helper both when the user is stored and
 * when LogOn is called, so the two values compared are the same hash string. Users come from
 * TaskJobsTests.NewUser. Sorted puts GUID sets in a fixed order so asserts do not depend on the
 * order the managers return.
 */
using System;
using System.Linq;
using System.Web.Security;
using BLL;
using MCMS.Common.Models.ViewModels;
using Xunit;

#pragma warning disable CS0618 // the host hashes passwords with FormsAuthentication

namespace Tests
{
    public class UserRoleModuleJobsTests
    {
        public UserRoleModuleJobsTests()
        {
            Db.Ready();
        }

        /// <summary>
        /// HashPasswordForStoringInConfigFile is marked obsolete, which is why CS0618 is suppressed
        /// above.
        /// </summary>
        static string Md5(string password) => FormsAuthentication.HashPasswordForStoringInConfigFile(password, "md5");

        static void Give(UserViewModel user, Guid role) =>
            UserManager.InsertUserRole(new UserRoleViewModel { UserId = user.Id, RoleId = role, CreateDate = DateTime.Now });

        /// <summary>
        /// GUIDs are ordered by Guid's own comparison; the only aim is that both sides of an Equal
        /// use the same order.
        /// </summary>
        static Guid[] Sorted(params Guid[] ids) => ids.OrderBy(i => i).ToArray();

        [Fact]
        public void Logging_on_checks_the_password_and_brings_the_user_with_its_roles()
        {
            var user = UserManager.Insert(new UserViewModel { Title = "Yazar", Slug = Db.Unique("u"), Password = Md5("gizli"), IsActive = true });
            Guid r1 = Guid.NewGuid(), r2 = Guid.NewGuid();
            Give(user, r1);
            Give(user, r2);

            var account = UserManager.LogOn(user.Slug, Md5("gizli"));

            // A matching hash gives Status true, the user, and one entry per role row it holds.
            Assert.True(account.Status);
            Assert.Equal(user.Id, account.User.Id);
            Assert.Equal(Sorted(r1, r2), Sorted(account.UserRoleSites.Select(r => r.RoleId).ToArray()));
            // The existing admin account's roles include Db.AdminRole.
            Assert.Contains(UserManager.LogOn("admin", Md5("admin")).UserRoleSites, r => r.RoleId == Db.AdminRole);
            var wrong = UserManager.LogOn(user.Slug, Md5("yanlış"));
            // A wrong password gives Status false and no user, not an exception.
            Assert.False(wrong.Status);
            Assert.Null(wrong.User);
            // Looks the account up by name with no password check and still brings its two roles.
            var byName = UserManager.GetAccountByUserName(user.Slug);
            Assert.True(byName.Status);
            Assert.Equal(2, byName.UserRoleSites.Count);
            Assert.Null(UserManager.GetAccountByUserName(Db.Unique("yok")).User);
        }

        [Fact]
        public void Users_are_stored_changed_and_found_by_id_state_name_and_role()
        {
            var role = Guid.NewGuid();
            var active = TaskJobsTests.NewUser(role);
            var passive = TaskJobsTests.NewUser(role);
            passive.IsActive = false;
            passive.Title = "Pasif";

            // Update returns the same instance it was given, and null for an Id with no stored
            // user.
            Assert.Same(passive, UserManager.Update(passive));

            Assert.Equal("Pasif", UserManager.GetUserByUserId(passive.Id).Title);
            Assert.Null(UserManager.GetUserByUserId(Guid.NewGuid()));
            Assert.Null(UserManager.Update(new UserViewModel { Id = Guid.NewGuid(), Slug = Db.Unique("yok") }));
            var all = UserManager.GetAll().Select(u => u.Id).ToList();
            Assert.Contains(Db.Admin, all);
            Assert.Contains(passive.Id, all);
            // With a null name, the criteria query returns active users only.
            var actives = UserManager.GetUserByCriteria(true, null).Select(u => u.Id).ToList();
            Assert.Contains(active.Id, actives);
            Assert.DoesNotContain(passive.Id, actives);
            Assert.Equal(passive.Id, UserManager.GetUserByCriteria(true, passive.Slug).Single().Id);
            Assert.Equal(Sorted(active.Id, passive.Id), Sorted(UserManager.GetUsersByRoleId(role).Select(u => u.Id).ToArray()));
        }

        [Fact]
        public void User_roles_are_given_read_and_taken_back_one_by_one_or_by_role()
        {
            Guid r1 = Guid.NewGuid(), r2 = Guid.NewGuid();
            var user = TaskJobsTests.NewUser(r1);
            var other = TaskJobsTests.NewUser(r2);
            Give(user, r2);
            var roles = UserManager.GetUserRolesByUserId(user.Id);
            Assert.Equal(Sorted(r1, r2), Sorted(roles.Select(r => r.RoleId).ToArray()));
            var first = roles.Single(r => r.RoleId == r1);
            Assert.Equal(user.Id, UserManager.GetUserRoleById(first.Id).UserId);

            // Removes one role row by its own Id.
            Assert.Equal(1, UserManager.UserRoleDelete(first.Id));
            Assert.Equal(1, UserManager.UserRoleDelete(Guid.NewGuid()));
            Assert.Equal(r2, UserManager.GetUserRolesByUserId(user.Id).Single().RoleId);
            // A deleted role row reads back as an object with Id Guid.Empty, not null.
            Assert.Equal(Guid.Empty, UserManager.GetUserRoleById(first.Id).Id);

            // Deleting by role removes r2 from every holder, so both user and other are left with
            // no roles.
            Assert.Equal(1, UserManager.DeleteUserRoleByRoleId(r2));
            Assert.Empty(UserManager.GetUserRolesByUserId(user.Id));
            Assert.Empty(UserManager.GetUserRolesByUserId(other.Id));
        }

        [Fact]
        public void Roles_are_added_found_changed_and_deleted_softly_and_slugs_are_checked()
        {
            var kept = RoleManager.InsertRole(new RoleViewModel { Name = "Editör", Slug = Db.Unique("r"), IsActive = true });
            var gone = RoleManager.InsertRole(new RoleViewModel { Name = "Yazar", Slug = Db.Unique("r"), IsActive = true });
            Assert.Equal(kept.Id, RoleManager.GetRoleBySlug(kept.Slug).Id);
            Assert.Null(RoleManager.GetRoleBySlug(Db.Unique("yok")));
            gone.Name = "Eski Yazar";
            Assert.Same(gone, RoleManager.UpdateRole(gone));
            Assert.Null(RoleManager.UpdateRole(new RoleViewModel { Id = Guid.NewGuid(), Slug = Db.Unique("r") }));

            // Deletion is soft: the row stays with its Name, IsActive becomes false,
            // GetActiveRoles drops it, and GetAllRoles still lists it. An unknown Id deletes
            // nothing and returns 0.
            Assert.Equal(1, RoleManager.DeleteRole(gone.Id));
            Assert.Equal(0, RoleManager.DeleteRole(Guid.NewGuid()));

            var stored = RoleManager.GetRoleById(gone.Id);
            Assert.Equal("Eski Yazar", stored.Name);
            Assert.False(stored.IsActive);
            Assert.Contains(RoleManager.GetActiveRoles(), r => r.Id == kept.Id);
            Assert.DoesNotContain(RoleManager.GetActiveRoles(), r => r.Id == gone.Id);
            Assert.Contains(RoleManager.GetAllRoles(), r => r.Id == gone.Id);
            // True only when the slug already belongs to a role other than the given Id: kept's
            // slug is taken when checked for gone, free when checked for kept itself, and an
            // unused slug is always free.
            Assert.True(RoleManager.ControlSlug(kept.Slug, gone.Id));
            Assert.False(RoleManager.ControlSlug(kept.Slug, kept.Id));
            Assert.False(RoleManager.ControlSlug(Db.Unique("r"), gone.Id));
        }

        [Fact]
        public void Modules_are_stored_found_by_id_name_alias_and_user_listed_as_a_tree_and_deleted()
        {
            string name = Db.Unique("m"), alias = Db.Unique("a");
            var top = ModuleManager.InsertModule(new ModuleViewModel { Name = name, Alias = alias, SortOrder = 1 });
            // Both modules share name but have different aliases, so the name lookup finds both
            // and the alias lookup finds only top.
            var sub = ModuleManager.InsertModule(new ModuleViewModel { ParentId = top.Id, Name = name, Alias = Db.Unique("a"), SortOrder = 2 });
            sub.SortOrder = 3;
            // UpdateModule returns the same instance, and null for an Id with no stored module.
            Assert.Same(sub, ModuleManager.UpdateModule(sub));
            Assert.Null(ModuleManager.UpdateModule(new ModuleViewModel { Id = Guid.NewGuid() }));
            Assert.Equal(3, ModuleManager.GetModuleById(sub.Id).SortOrder);

            var tree = ModuleManager.GetAllModuleHierarchical();
            // The tree lists sub only inside its parent's SubModules, never at the top level.
            Assert.Equal(sub.Id, tree.Single(m => m.Id == top.Id).SubModules.Single().Id);
            Assert.DoesNotContain(tree, m => m.Id == sub.Id);
            Assert.Equal(Sorted(top.Id, sub.Id), Sorted(ModuleManager.GetModuleByName(name).Select(m => m.Id).ToArray()));
            Assert.Equal(top.Id, ModuleManager.GetModuleByAlias(alias).Single().Id);

            var role = Guid.NewGuid();
            var user = TaskJobsTests.NewUser(role);
            // A user reaches a module through a role linked to it; a user with no role gets no
            // modules.
            ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = role, ModuleId = sub.Id });
            Assert.Equal(sub.Id, ModuleManager.GetModulesByUserId(user.Id).Single().Id);
            Assert.Empty(ModuleManager.GetModulesByUserId(TaskJobsTests.NewUser().Id));

            // Deleting the parent by alias leaves its child in place, so the name lookup still
            // finds sub.
            Assert.Equal(1, ModuleManager.DeleteModuleByAlias(alias));
            Assert.Equal(sub.Id, ModuleManager.GetModuleByName(name).Single().Id);
            Assert.Equal(1, ModuleManager.DeleteModule(sub.Id));
            // A deleted module reads back as an object with Id Guid.Empty.
            Assert.Equal(Guid.Empty, ModuleManager.GetModuleById(sub.Id).Id);
            // A module re-added under the same name and alias, so deleting by name removes one row
            // and the alias then matches nothing.
            ModuleManager.InsertModule(new ModuleViewModel { Name = name, Alias = alias });
            Assert.Equal(1, ModuleManager.DeleteModuleByName(name));
            Assert.Empty(ModuleManager.GetModuleByAlias(alias));
        }

        [Fact]
        public void Roles_are_given_to_a_module_changed_listed_and_taken_back()
        {
            var module = ModuleManager.InsertModule(new ModuleViewModel { Name = Db.Unique("m"), Alias = Db.Unique("a") });
            Guid r1 = Guid.NewGuid(), r2 = Guid.NewGuid(), r3 = Guid.NewGuid();
            // Insert returns the link with its new Id and the given RoleId.
            var first = ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = r1, ModuleId = module.Id });
            var second = ModuleManager.InsertSiteModuleRole(new SiteModuleRoleViewModel { RoleId = r2, ModuleId = module.Id });
            Assert.Equal(r1, first.RoleId);
            Assert.NotEqual(Guid.Empty, first.Id);

            second.RoleId = r3;
            // The update returns the stored link; an Id with no stored link gives null.
            Assert.Equal(r3, ModuleManager.UpdateSiteModuleRole(second).RoleId);
            Assert.Null(ModuleManager.UpdateSiteModuleRole(new SiteModuleRoleViewModel { Id = Guid.NewGuid(), RoleId = r1, ModuleId = module.Id }));
            Assert.Equal(Sorted(r1, r3), Sorted(ModuleManager.GetRoleByModuleId(module.Id).Select(r => r.RoleId).ToArray()));

            // Deleting first by its Id leaves only the r3 link on the module.
            Assert.Equal(1, ModuleManager.DeleteSiteModuleRole(first.Id));
            Assert.Equal(r3, ModuleManager.GetRoleByModuleId(module.Id).Single().RoleId);
        }
    }
}
