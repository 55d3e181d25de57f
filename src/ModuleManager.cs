/*
 * Static facade over module records and their role links, where each call opens its own ModuleBSO
 * or ModuleRoleBSO in a using block that disposes it before the result leaves. Writes copy
 * view-model fields onto a fresh entity with ValueInjecter's InjectFrom, which matches properties
 * by name and type, and count a positive return as success. Deletes report 1 when no exception is
 * thrown and 0 when one is. Single reads map an entity back into a new view model, and list reads
 * return what the data object builds.
 */
namespace BLL
{
    using MCMS.BOL;
    using MCMS.Common.Extension;
    using MCMS.Common.Models.DbModels;
    using MCMS.Common.Models.ViewModels;
    using Omu.ValueInjecter;
    using System;
    using System.Collections.Generic;

    public class ModuleManager
    {
        public static ModuleViewModel InsertModule(ModuleViewModel module)
        {
            using (var bso = new ModuleBSO())
            {
                Module entity = new Module();
                entity.InjectFrom(module);
                // After Insert, whatever Id the entity holds is copied onto the caller's view
                // model, and that same instance is returned with its key filled; a count of zero
                // or less yields null.
                var result = bso.Insert(entity);
                if (result > 0)
                {
                    module.Id = entity.Id;
                    return module;
                }
                return null;
            }
        }

        public static ModuleViewModel UpdateModule(ModuleViewModel module)
        {
            using (var bso = new ModuleBSO())
            {
                Module item = new Module();
                item.InjectFrom(module);
                // On success the input view model is returned exactly as sent, not reread from
                // storage.
                var result = bso.Update(item);

                if (result > 0)
                {
                    return module;
                }

                return null;
            }
        }

        public static int DeleteModule(Guid moduleId)
        {
            using (var bso = new ModuleBSO())
            {
                var item = new Module();
                // The current row is fetched through GetModuleById, which opens a second ModuleBSO
                // of its own, and is copied onto an entity for Delete. This lookup sits outside
                // the try, so its exceptions reach the caller instead of becoming 0.
                item.InjectFrom(GetModuleById(moduleId));
                try
                {
                    bso.Delete(item);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }


            }
        }

        public static ModuleViewModel GetModuleById(Guid id)
        {
            using (var bso = new ModuleBSO())
            {
                var result = bso.Find(c => c.Id == id);
                ModuleViewModel model = new ModuleViewModel();
                model.InjectFrom(result);
                return model;
            }
        }

        public static List<ModuleViewModel> GetAllModuleHierarchical()
        {
            using (var bso = new ModuleBSO())
            {
                var result = bso.GetAllModuleHierarchical();
                return result;
            }
        }

        public static List<ModuleViewModel> GetModulesByUserId(Guid userId)
        {
            using (var bso = new ModuleBSO())
            {
                var result = bso.GetModulesByUserId(userId);
                // ToModel converts the Module entities into view models while the data object is
                // still open.
                return result.ToModel<Module, ModuleViewModel>();
            }

        }

        public static SiteModuleRoleViewModel InsertSiteModuleRole(SiteModuleRoleViewModel siteModuleRole)
        {
            using (var bso = new ModuleRoleBSO())
            {
                RoleModule module = new RoleModule();
                module.InjectFrom(siteModuleRole);
                var result = bso.Insert(module);
                if (result > 0)
                {
                    // Instead of echoing the input, the link is read back by the Id the entity
                    // holds after Insert, so callers get the shape GetSiteModuleRoleById builds.
                    return bso.GetSiteModuleRoleById(module.Id);

                }
                return null;
            }
        }

        public static SiteModuleRoleViewModel UpdateSiteModuleRole(SiteModuleRoleViewModel siteModuleRole)
        {
            using (var bso = new ModuleRoleBSO())
            {
                RoleModule module = new RoleModule();
                module.InjectFrom(siteModuleRole);
                var result = bso.Update(module);
                if (result > 0)
                {
                    return bso.GetSiteModuleRoleById(module.Id);

                }
                return null;
            }
        }

        public static int DeleteSiteModuleRole(Guid id)
        {
            using (var bso = new ModuleRoleBSO())
            {
                try
                {
                    // A result of 1 means only that Delete did not throw; it says nothing about
                    // how many links matched the Id, and zero is included.
                    bso.Delete(i => i.Id == id);
                    return 1;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static List<SiteModuleRoleViewModel> GetRoleByModuleId(Guid moduleId)
        {
            using (var bso = new ModuleRoleBSO())
            {
                var result = bso.GetRoleByModuleId(moduleId);
                return result;
            }
        }

        public static int DeleteModuleByName(string name)
        {
            using (var bso = new ModuleBSO())
            {
                try
                {
                    // The predicate targets every module whose Name equals the argument, so all
                    // duplicates go together; 1 again means only that no exception was thrown.
                    bso.Delete(i => i.Name.Equals(name));
                    return 1;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static List<ModuleViewModel> GetModuleByName(string name)
        {
            using (var bso = new ModuleBSO())
            {
                // Every module with an equal Name is returned, so a name shared by several modules
                // yields several view models.
                var q = bso.GetList(i => i.Name.Equals(name)).ToModel<Module, ModuleViewModel>();
                return q;
            }
        }

        public static List<ModuleViewModel> GetModuleByAlias(string alias)
        {
            using (var bso = new ModuleBSO())
            {
                var q = bso.GetList(i => i.Alias.Equals(alias)).ToModel<Module, ModuleViewModel>();
                return q;
            }
        }

        public static int DeleteModuleByAlias(string alias)
        {
            using (var bso = new ModuleBSO())
            {
                try
                {
                    // Same pattern as DeleteModuleByName but keyed on Alias: every module with an
                    // equal Alias is targeted, and any exception is reported as 0.
                    bso.Delete(i => i.Alias.Equals(alias));
                    return 1;
                }
                catch
                {
                    return 0;
                }
            }
        }
    }
}
