/*
 * Static read-only access to site languages, pages and the sitemap update record, each method
 * opening and disposing its own BSO. Single records are copied onto new view models with
 * InjectFrom, and lists are mapped with ToModel or come already mapped from the BSO. Empty results
 * are handled differently by each method. GetPageByFullPath returns null, GetAllDomains returns
 * null, and GetSiteLanguagesBySlug returns an empty view model. Other lookups pass the Find or
 * FirstOrDefault result straight to InjectFrom.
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
    public class SiteManager
    {
        public static SiteLanguageViewModel GetSiteLanguageById(int id)
        {
            using (var bso = new SiteLanguageBSO())
            {
                var siteLanguage = new SiteLanguageViewModel();
                var result = bso.Find(x => x.Id == id);
                siteLanguage.InjectFrom(result);
                return siteLanguage;
            }
        }

        public static List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            using (var bso = new PageBSO())
            {
                // Keeps pages that match both the language and IsActive before mapping each Page
                // to PageViewModel.
                return bso.GetList(x => x.SiteLanguageId == siteLanguageId && x.IsActive == true).ToModel<Page, PageViewModel>();
            }
        }

        public static int GetCountPage(int parentPageId)
        {
            using (var bso = new PageBSO())
            {
                // Counts every child of the parent, including inactive and unpublished ones,
                // whereas GetFirstChildPage only considers active, published children.
                var result = bso.CountOfRecord(x => x.ParentPageId == parentPageId);
                return result;
            }
        }



        public static PageViewModel GetFirstChildPage(int parentPageId)
        {
            using (var bso = new PageBSO())
            {
                // Among active, published children, the one with the lowest Order wins.
                // FirstOrDefault yields null when there are none.
                var result = bso.GetList(x => x.ParentPageId == parentPageId && x.IsActive == true && x.IsPublished==true).OrderBy(o => o.Order).FirstOrDefault();
                var obj = new PageViewModel();
                obj.InjectFrom(result);
                return obj;
            }
        }

        public static List<PageViewModel> GetActivePages()
        {
            using (var bso = new PageBSO())
            {
                return bso.GetList(x => x.IsActive == true).ToModel<Page, PageViewModel>();
            }
        }

        public static List<SiteLanguageViewModel> GetActiveSiteLanguages()
        {
            using (var bso = new SiteLanguageBSO())
            {
                return bso.GetAllActive();
            }
        }

        public static SiteMapLastUpdateViewModel GetSiteMapLastUpdate()
        {
            using (var bso = new SiteMapLastUpdateBSO())
            {
                SiteMapLastUpdateViewModel result = new SiteMapLastUpdateViewModel();
                // Loads every row and uses only the first one.
                result.InjectFrom(bso.GetAll().ToList().FirstOrDefault());
                return result;
            }
        }

        public static List<PageViewModel> GetParentPage(int pageId)
        {
            using (var bso = new PageBSO())
            {
                return bso.GetParentPage(pageId);
            }
        }

        public static List<PageViewModel> GetPageBySiteLanguageId(int siteLanguageId)
        {
            using (var bso = new PageBSO())
            {
                return bso.GetPageBySiteLanguageId(siteLanguageId);
            }
        }

        public static SiteLanguageViewModel GetSiteLanguagesBySlug(string slug)
        {
            using (var bso = new SiteLanguageBSO())
            {
                SiteLanguageViewModel siteLanguage = new SiteLanguageViewModel();
                // A null, empty or whitespace-only slug is compared as null, so "  " looks for a
                // language whose Slug is null. When nothing matches, an empty view model is
                // returned rather than null.
                var result = bso.Find(i => i.Slug == ((slug == null || slug.Trim() == string.Empty) ? null : slug));

                if (result != null)
                {
                    siteLanguage.InjectFrom(result);
                }

                return siteLanguage;
            }
        }

        public static PageViewModel GetPageByFullPath(string fullPath)
        {
            PageViewModel pageViewModel = new PageViewModel();
            using (var bso = new PageBSO())
            {
                var page = bso.GetPageByFullPath(fullPath);
                // No page has this full path, so the method returns null instead of an empty view
                // model.
                if (page == null)
                {
                    return null;
                }

                pageViewModel.InjectFrom(page);
            }

            return pageViewModel;
        }

        public static List<PageViewModel> GetAllDomains()
        {
            // Stays null until the first item is added, so an empty domain list from the BSO also
            // yields null. Callers get either null or a non-empty list.
            List<PageViewModel> result = null;
            using (var bso = new PageBSO())
            {
                var resultPageDomain = bso.GetAllDomains();
                if (resultPageDomain == null)
                {
                    return null;
                }

                foreach (var item in resultPageDomain)
                {
                    if (result == null)
                    {
                        result = new List<PageViewModel>();
                    }

                    // InjectFrom returns the target typed as object, so it is cast back to
                    // PageViewModel.
                    result.Add(new PageViewModel().InjectFrom(item) as PageViewModel);
                }
            }

            return result;
        }
    }
}
