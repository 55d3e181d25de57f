/*
 * Static role operations that each open their own RoleBSO in a using block, so it is disposed when
 * the call returns. Reads copy same-named properties from database Role records onto RoleViewModel
 * with InjectFrom. Writes copy the view model back onto a new Role record. Deleting a role only
 * clears IsActive through Update, so GetAllRoles still lists it.
 */
using MCMS.BOL;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL
{
    public class RoleManager
    {
        public static List<RoleViewModel> GetActiveRoles()
        {
            using (var bso = new RoleBSO())
            {
                // The first ToList loads the filtered records before Select builds a view model
                // for each one.
                var result = bso.GetAll(x => x.IsActive == true)
                    .ToList()
                    .Select(x =>
                    {
                        RoleViewModel role = new RoleViewModel();
                        role.InjectFrom(x);
                        return role;
                    }).ToList();
                return result;
            }
        }

        public static List<RoleViewModel> GetAllRoles()
        {
            using (var bso = new RoleBSO())
            {
                var result = bso.GetAll()
                    .ToList()
                    .Select(x =>
                    {
                        RoleViewModel role = new RoleViewModel();
                        role.InjectFrom(x);
                        return role;
                    }).ToList();
                return result;
            }
        }


        public static RoleViewModel GetRoleBySlug(String slug)
        {
            using (var bso = new RoleBSO())
            {
                var result = bso.Find(x => x.Slug == slug);
                RoleViewModel role = new RoleViewModel();
                // Returns null when no role has this slug, and the view model created above is not
                // used.
                if (result != null)
                {
                    role.InjectFrom(result);
                    return role;
                }
                return null;
            }
        }

        public static RoleViewModel GetRoleById(Guid id)
        {
            using (var bso = new RoleBSO())
            {
                var result = bso.Find(x => x.Id == id);
                RoleViewModel role = new RoleViewModel();
                role.InjectFrom(result);
                return role;
            }
        }

        public static RoleViewModel InsertRole(RoleViewModel role)
        {
            using (var bso = new RoleBSO())
            {
                var item = new MCMS.Common.Models.DbModels.Role();
                item.InjectFrom(role);
                // Only a positive Insert result counts as success. The record's Id is then copied
                // onto the caller's view model, which is returned.
                if (bso.Insert(item) > 0)
                {
                    role.Id = item.Id;
                    return role;
                }
                return null;
            }
        }

        public static RoleViewModel UpdateRole(RoleViewModel role)
        {
            using (var bso = new RoleBSO())
            {
                var item = new MCMS.Common.Models.DbModels.Role();
                item.InjectFrom(role);
                // A positive Update result returns the same instance that was passed in, and any
                // other result returns null.
                if (bso.Update(item) > 0)
                {
                    return role;
                }
                return null;
            }
        }


        public static int DeleteRole(Guid id)
        {
            using (var bso = new RoleBSO())
            {
                var role = new MCMS.Common.Models.DbModels.Role();
                // Every field is copied from the current role, so IsActive is the only value the
                // Update below changes.
                role.InjectFrom(GetRoleById(id));

                try
                {
                    role.IsActive = false;
                    return bso.Update(role) > 0 ? 1 : 0;
                }
                catch (Exception)
                {
                    return 0;
                }


            }
        }

        /// <summary>
        /// True means another role already uses the slug. If "news" belongs to role A, checking
        /// with B's id gives true and with A's id gives false. An unused slug gives false.
        /// </summary>
        public static Boolean ControlSlug(string slug, Guid id)
        {
            using (var bso = new RoleBSO())
            {
                var result = bso.Find(x => x.Slug == slug);
                if (result != null)
                {
                    if (result.Id == id)
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
        }
    }
}
