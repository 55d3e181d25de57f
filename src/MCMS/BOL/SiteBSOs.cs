using System;
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;

namespace MCMS.BOL
{
    public class SiteLanguageBSO : BSO<SiteLanguage>
    {
        public List<SiteLanguageViewModel> GetAllActive()
        {
            return GetList(l => l.IsActive).ToModel<SiteLanguage, SiteLanguageViewModel>();
        }
    }

    public class SiteMapLastUpdateBSO : BSO<SiteMapLastUpdate>
    {
    }

    public class ApplicationBSO : BSO<Application>
    {
    }

    public class PageBSO : BSO<Page>
    {
        public List<PageViewModel> GetChildPage(int parentPageId)
        {
            return GetList<int>(p => p.ParentPageId == parentPageId, p => p.Order).ToModel<Page, PageViewModel>();
        }

        public List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            return GetList<int>(p => p.SiteLanguageId == siteLanguageId && p.IsActive, p => p.Order).ToModel<Page, PageViewModel>();
        }

        public List<PageViewModel> GetPageBySiteLanguageId(int siteLanguageId)
        {
            return GetList<int>(p => p.SiteLanguageId == siteLanguageId, p => p.Order).ToModel<Page, PageViewModel>();
        }

        /// <summary>
        /// The pages under parentPageId (the top pages when null), of one language or of all when
        /// siteLanguageId is null, in their Order. Pages carry no per-user rights, so every user gets
        /// the same pages.
        /// </summary>
        public List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId, Guid userId)
        {
            return GetList<int>(p => (siteLanguageId == null || p.SiteLanguageId == siteLanguageId) && p.ParentPageId == parentPageId, p => p.Order)
                .ToModel<Page, PageViewModel>();
        }

        /// <summary>
        /// The chain of parents from the page's parent up to the top page.
        /// </summary>
        public List<PageViewModel> GetParentPage(int pageId)
        {
            var parents = new List<Page>();
            var page = Find(p => p.Id == pageId);
            while (page != null && page.ParentPageId != null && parents.All(p => p.Id != page.ParentPageId))
            {
                var parentId = page.ParentPageId.Value;
                page = Find(p => p.Id == parentId);
                if (page != null)
                    parents.Add(page);
            }
            return parents.ToModel<Page, PageViewModel>();
        }

        public Page GetPageByFullPath(string fullPath)
        {
            return Find(p => p.FullPath == fullPath);
        }

        /// <summary>
        /// The top pages, one per domain; null when there are none.
        /// </summary>
        public List<Page> GetAllDomains()
        {
            var domains = GetList<int>(p => p.ParentPageId == null, p => p.Order).ToList();
            return domains.Any() ? domains : null;
        }
    }

    public class PagePluginBSO : BSO<PagePlugin>
    {
        public List<PagePluginViewModel> GetPagePluginByPageId(int pageId)
        {
            return GetList<int>(p => p.PageId == pageId, p => p.Order).ToModel<PagePlugin, PagePluginViewModel>();
        }
    }

    public class PagePluginPropertyBso : BSO<PagePluginProperty>
    {
    }
}
