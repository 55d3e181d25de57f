/*
 * Reads users, roles and modules for access control: a user's roles, the module tree and the
 * modules that a user's roles grant. Each repository works on its own context, and UserBSO borrows
 * a short-lived UserRoleBSO for role lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL
{
    public class UserBSO : BSO<User>
    {
        /// <summary>
        /// The user's roles.
        /// </summary>
        public List<UserRoleViewModel> GetByUserId(Guid userId)
        {
            // A second repository with its own context runs the query, and the using block
            // disposes that context once the list is built.
            using (var userRoleBso = new UserRoleBSO())
            {
                return userRoleBso.GetByUserId(userId);
            }
        }
    }

    public class UserRoleBSO : BSO<UserRole>
    {
        public List<UserRoleViewModel> GetByUserId(Guid userId)
        {
            return GetList(r => r.UserId == userId).ToModel<UserRole, UserRoleViewModel>();
        }
    }

    public class RoleBSO : BSO<Role>
    {
    }

    public class ModuleBSO : BSO<Module>
    {
        /// <summary>
        /// The top modules in SortOrder, each with its SubModules.
        /// </summary>
        public List<ModuleViewModel> GetAllModuleHierarchical()
        {
            // Every module is loaded once, and SubModules is filled from that same list, so
            // nesting reaches any depth. For example, A(1, top), B(2, parent 1) and C(3, parent 2)
            // give [A], with A→B→C and each level in SortOrder.
            var modules = Set.AsNoTracking().OrderBy(m => m.SortOrder).ToList().ToModel<Module, ModuleViewModel>();
            foreach (var module in modules)
                module.SubModules = modules.Where(m => m.ParentId == module.Id).ToList();
            // A module whose ParentId matches no loaded module is in no SubModules list and is not
            // returned.
            return modules.Where(m => m.ParentId == null).ToList();
        }

        /// <summary>
        /// The modules that any of the user's roles is given.
        /// </summary>
        public IEnumerable<Module> GetModulesByUserId(Guid userId)
        {
            // The module set is filtered by whether a grant exists, so a module comes back once
            // even when several of the user's roles grant it.
            return Set.AsNoTracking()
                .Where(m => Context.RoleModules.Any(rm => rm.ModuleId == m.Id && Context.UserRoles.Any(ur => ur.UserId == userId && ur.RoleId == rm.RoleId)))
                .OrderBy(m => m.SortOrder).ToList();
        }
    }

    public class ModuleRoleBSO : BSO<RoleModule>
    {
        public SiteModuleRoleViewModel GetSiteModuleRoleById(Guid id)
        {
            var moduleRole = Find(r => r.Id == id);
            // The result is null when no grant row has the Id.
            return moduleRole == null ? null : (SiteModuleRoleViewModel)new SiteModuleRoleViewModel().InjectFrom(moduleRole);
        }

        public List<SiteModuleRoleViewModel> GetRoleByModuleId(Guid moduleId)
        {
            return GetList(r => r.ModuleId == moduleId).ToModel<RoleModule, SiteModuleRoleViewModel>();
        }
    }
}
