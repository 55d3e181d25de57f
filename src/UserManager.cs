/*
 * Static pass-throughs over UserBSO and UserRoleBSO that turn stored users and user-role links
 * into view models and back with ValueInjecter's InjectFrom. Each method opens its own BSO in a
 * using block and disposes it before returning, so the class holds no state and its calls need no
 * set order. Lookups return null or an empty model when nothing is found. Writes report the
 * outcome as a null result or a 0/1 code. The two account methods add the user's role-site rows
 * and a Status flag for callers that act on sign-in.
 */
using MCMS.BOL;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL
{
    public class UserManager
    {
        #region User
        /// <summary>
        /// Matches the username against Slug and the password as stored. Status is false when no
        /// row matches, otherwise the user and its role sites from GetByUserId are filled and
        /// Status is true.
        /// </summary>
        public static AccountViewModel LogOn(string username, string password)
        {
            AccountViewModel accountViewModel = null;
            try
            {
                accountViewModel = new AccountViewModel();
                using (var userBso = new UserBSO())
                {
                    // Both fields must match in one query, so a right username with a wrong
                    // password gives the same result as an unknown user.
                    var user = userBso.Find(c => c.Slug == username && c.Password == password);
                    if (user == null)
                    {
                        accountViewModel.Status = false;
                    }
                    else
                    {
                        var userViewModel = new UserViewModel();
                        userViewModel.InjectFrom(user);
                        accountViewModel.User = userViewModel;
                        accountViewModel.UserRoleSites = userBso.GetByUserId(user.Id);
                        accountViewModel.Status = true;
                    }
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }

            return accountViewModel;
        }
        /// <summary>
        /// Same lookup as LogOn by Slug alone, with no password check. When no user is found, the
        /// fresh model is returned with Status left at its default and no User.
        /// </summary>
        public static AccountViewModel GetAccountByUserName(string userName)
        {
            var accountViewModel = new AccountViewModel();
            using (var userBso = new UserBSO())
            {
                var user = userBso.Find(c => c.Slug == userName);
                if (user == null)
                {
                    return accountViewModel;
                }
                
                var userViewModel = new UserViewModel();
                userViewModel.InjectFrom(user);
                accountViewModel.User = userViewModel;

                if (accountViewModel.User == null)
                {
                    accountViewModel.Status = false;
                }
                else
                {
                    accountViewModel.UserRoleSites = userBso.GetByUserId(accountViewModel.User.Id);
                    accountViewModel.Status = true;
                }
            }

            return accountViewModel;
        }
        /// <summary>
        /// Copies the view model into a new User entity and inserts it. Returns null when Insert
        /// reports zero or fewer rows.
        /// </summary>
        public static UserViewModel Insert(UserViewModel user)
        {
            using (var bso = new UserBSO())
            {
                var entity = new MCMS.Common.Models.DbModels.User();
                entity.InjectFrom(user);
                if (bso.Insert(entity) > 0)
                {
                    // Reads Id back from the entity after the insert, so any Id set during Insert
                    // reaches the caller's model.
                    user.Id = entity.Id;
                    return user;
                }
                else return null;
            }
        }
        /// <summary>
        /// Builds a detached entity from the view model and passes it to Update. It returns the
        /// same model when Update reports a positive count, otherwise null.
        /// </summary>
        public static UserViewModel Update(UserViewModel user)
        {
            using (var bso = new UserBSO())
            {
                var entity = new MCMS.Common.Models.DbModels.User();
                entity.InjectFrom(user);
                if (bso.Update(entity) > 0)
                {
                    return user;
                }
                else return null;
            }
        }
        public static UserViewModel GetUserByUserId(Guid id)
        {
            using (var bso = new UserBSO())
            {
                var entity = bso.Find(c => c.Id == id);
                if (entity == null)
                {
                    return null;
                }
                var user = new UserViewModel();
                user.InjectFrom(entity);
                return user;
            }
        }
        public static List<UserViewModel> GetAll()
        {
            using (var bso = new UserBSO())
            {
                var users = bso.GetAll().ToList();
                // The query is run by ToList above, before the using block disposes the BSO.
                var rst = users.Select(x => new UserViewModel().InjectFrom(x)).Cast<UserViewModel>().ToList();
                return rst;
            }
        }
        public static List<UserViewModel> GetUserByCriteria(bool isActive, string userName)
        {           
            using (var bso = new UserBSO())
            {
                // A non-empty userName matches only users with that Slug, whatever their IsActive
                // value. For example, ("bob", false) finds bob even when bob is active. A null or
                // empty userName falls back to the IsActive filter.
                var entities = bso.GetAll(c => (c.IsActive == isActive && string.IsNullOrEmpty(userName)) || (c.Slug == userName)).ToList();
                var users = entities.Select(x => new UserViewModel().InjectFrom(x)).Cast<UserViewModel>().ToList();
                return users;
            }
        }
        #endregion



        #region Role

        #endregion

        #region UserRole

        public static List<UserRoleViewModel> GetUserRolesByUserId(Guid id)
        {
            using (var userRoleBso = new UserRoleBSO())
            {
                return userRoleBso.GetByUserId(id);
            }
        }
        /// <summary>
        /// CreateDate is set again after injection, so the entity ends up with the view model's
        /// value.
        /// </summary>
        public static UserRoleViewModel InsertUserRole(UserRoleViewModel userRole)
        {
            using (var bso = new UserRoleBSO())
            {
                var entity = new UserRole();
                entity.InjectFrom(userRole);
                entity.CreateDate = userRole.CreateDate;
                if (bso.Insert(entity) > 0)
                {
                    return userRole;
                }
                else return null;
            }
        }
        /// <summary>
        /// Returns 1 whenever Delete throws nothing, even if no row had that Id. Any exception
        /// gives 0.
        /// </summary>
        public static int UserRoleDelete(Guid id)
        {
            using (var bso = new UserRoleBSO())
            {
                try
                {
                    bso.Delete(x => x.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Returns a new model filled from the entity matched by Id.
        /// </summary>
        public static UserRoleViewModel GetUserRoleById(Guid id)
        {
            using (var bso = new UserRoleBSO())
            {
                var user = new UserRoleViewModel();
                var entity = bso.Find(x => x.Id == id);
                user.InjectFrom(entity);
                return user;
            }
        }

        /// <summary>
        /// Removes every user-role link for the given role, with the same 1/0 outcome as
        /// UserRoleDelete.
        /// </summary>
        public static int DeleteUserRoleByRoleId(Guid roleId)
        {
            using (var bso = new UserRoleBSO())
            {
                try
                {
                    bso.Delete(x => x.RoleId == roleId);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        #endregion

        #region Menu

        #endregion

        #region UserRoleMenu

        #endregion

        #region RoleMenu

        /// <summary>
        /// Picks the users that have at least one UserRoles entry with this RoleId and maps them to
        /// view models through ListExtension.ToModel.
        /// </summary>
        public static List<UserViewModel> GetUsersByRoleId(Guid roleId)
        {
            using (var bso = new UserBSO())
            {
                var users = bso.GetList(x => x.UserRoles.Any(i => i.RoleId == roleId));
                var rst = ListExtension.ToModel<MCMS.Common.Models.DbModels.User, UserViewModel>(users);
                return rst;
            }
        }
        #endregion
    }
}
