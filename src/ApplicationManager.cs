/*
 * Maps the stored application record to and from its view model, with each call opening and
 * disposing its own ApplicationBSO. Reads use the first record that GetAll yields, and updates
 * copy the view model onto a new Application before saving it.
 */
using MCMS.BOL;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using System.Linq;
using Omu.ValueInjecter;

namespace BLL
{
    public class ApplicationManager
    {
        public static ApplicationViewModel GetApplication()
        {
            using (var applicationBSO = new ApplicationBSO())
            {
                var application = applicationBSO.GetAll().FirstOrDefault();
                // With no stored record the caller gets null, not an empty view model.
                if (application == null)
                {
                    return null;
                }

                var appViewModel = new ApplicationViewModel();
                appViewModel.InjectFrom(application);

                return appViewModel;
            }
        }

        public static ApplicationViewModel Update(ApplicationViewModel application)
        {
            using (var applicationBSO = new ApplicationBSO())
            {
                var app = new Application();
                app.InjectFrom(application);

                // A positive result returns the caller's own object unchanged; zero or less
                // returns null.
                if (applicationBSO.Update(app) > 0)
                {
                    return application;
                }

                return null;
            }
        }
    }
}
