/*
 * Keeps a supplied user view model and returns its Id, which throws if the model was null.
 */
using System;
using Omu.ValueInjecter;
using MCMS.Common.Models.ViewModels;

namespace BLL.Helpers
{
    public class UserHelper
    {
        private UserViewModel _user;
        public UserHelper(UserViewModel user)
        {
            _user = user;
        }

        public Guid Id()
        {
            return _user.Id;
        }
    }
}
