/*
 * Static facade over pages, the plugins placed on a page and those plugins' properties, where each
 * call opens its own PageBSO, PagePluginBSO or PagePluginPropertyBso in a using block. Reads
 * either map a found entity into a new view model with ValueInjecter's InjectFrom or return lists
 * the data object has already built, while page update and insert take and return entities
 * directly. Writes count a positive result from Insert or Update as success and give null
 * otherwise, and deletes pass on the data object's boolean.
 */
using MCMS.BOL;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;

namespace BLL
{
    public class PageManager
    {


        public static PageViewModel GetPageById(int id)
        {
            using (var bso = new PageBSO())
            {
                var q = bso.Find(x => x.Id == id);
                // A missing page returns null before any mapping happens, so callers must check
                // for null.
                if (q == null) return null;
                var res = new PageViewModel();
                res.InjectFrom(q);
                return res;
            }
        }

        public static Page Update(Page page)
        {
            using (var bso = new PageBSO())
            {
                // On success the same entity instance passed in is returned, so any values Update
                // set on it are visible to the caller.
                var q = bso.Update(page);
                if (q > 0)
                    return page;
                return null;
            }
        }
        public static Page Insert(Page page)
        {
            using (var bso = new PageBSO())
            {
                var q = bso.Insert(page);
                if (q > 0)
                    return page;
                return null;
            }
        }
        public static bool Delete(Page page)
        {
            var result = false;
            using (var bso = new PageBSO())
            {
                // The page row is deleted first, and its direct children, rows whose ParentPageId
                // equals this page's Id, are removed only if that succeeds; grandchildren are not
                // matched by this predicate.
                result = bso.Delete(page);
                if (result)
                {
                    // The flag is overwritten by the child delete, so the method reports the
                    // outcome of removing the children, not of removing the page itself.
                    result = bso.Delete(x=>x.ParentPageId == page.Id && x.ParentPageId != null);
                }
            }
            return result;

        }

        public static List<PageViewModel> GetChildPageByParentPageId(int parentPageId)
        {
            using (var bso = new PageBSO())
            {
                return bso.GetChildPage(parentPageId);
            }
        }

        public static List<PageViewModel> GetAllActiveBySiteLanguageId(int siteLanguageId)
        {
            using (var bso = new PageBSO())
           {
                return bso.GetAllActiveBySiteLanguageId(siteLanguageId);
            }
        }

        /// <summary>
        /// Both filters are nullable and are passed through unchanged with the user Id; how a null
        /// narrows the query is decided inside PageBSO.GetChildPages.
        /// </summary>
        public static List<PageViewModel> GetChildPages(int? siteLanguageId, int? parentPageId,Guid userId)
        {
            using (var bso = new PageBSO())
            {
                return bso.GetChildPages(siteLanguageId, parentPageId, userId);
            }
        }

        #region Page Plugin

        /// <summary>
        /// Sayfada eklenmiş Pluginlerin listesi
        /// </summary>
        public static List<PagePluginViewModel> GetPagePluginByPageId(int pageId)
        {
            using (var bso = new PagePluginBSO())
            {
                return bso.GetPagePluginByPageId(pageId);
            }
        }

        public static PagePluginViewModel InsertPagePlugin(PagePluginViewModel pagePluginViewModel)
        {
            using (var bso = new PagePluginBSO())
            {
                var pagePlugin = new PagePlugin();
                pagePlugin.InjectFrom(pagePluginViewModel);
                var result = bso.Insert(pagePlugin);
                if (result <= 0)
                {
                    return null;
                }
                // The Id left on the entity after Insert is copied onto the caller's view model,
                // which is returned as the same instance; zero or fewer affected rows gives null.
                pagePluginViewModel.Id = pagePlugin.Id;
                return pagePluginViewModel;
            }
        }



        public static PagePluginViewModel GetPagePluginById(int id)
        {
            using (var bso = new PagePluginBSO())
            {
                var pagePlugin = new PagePluginViewModel();
                var item = bso.Find(i => i.Id == id);
                pagePlugin.InjectFrom(item);
                return pagePlugin;
            }
        }

        public static List<PagePluginPropertyViewModel> GetPagePluginProperty(int pagePluginId)
        {
            using (var bso = new PagePluginPropertyBso())
            {
                // All properties of one placed plugin are fetched by PagePluginId and converted
                // with ToModel while the data object is still open.
                var q = bso.GetList(i => i.PagePluginId == pagePluginId);
                return q.ToModel<PagePluginProperty, PagePluginPropertyViewModel>();
            }
        }

        public static PagePlugin UpdatePagePlugin(PagePlugin entity)
        {
            using (var bso = new PagePluginBSO())
            {
                // Null means Update reported zero or fewer rows; otherwise the caller's own entity
                // comes back.
                return bso.Update(entity) <= 0 ? null : entity;
            }
        }

        public static PagePluginPropertyViewModel GetPagePluginPropertyById(int pagePluginPropertyId)
        {
            using (PagePluginPropertyBso bso = new PagePluginPropertyBso())
            {
                PagePluginPropertyViewModel pagePluginProperty = new PagePluginPropertyViewModel();
                PagePluginProperty item = bso.Find(i => i.Id == pagePluginPropertyId);
                pagePluginProperty.InjectFrom(item);
                return pagePluginProperty;
            }
        }
        public static PagePluginProperty UpdatePagePluginProperty(PagePluginProperty entity)
        {
            using (var bso = new PagePluginPropertyBso())
            {
                return bso.Update(entity) > 0 ? entity : null;
            }
        }

        public static bool DeletePagePlugşn(PagePluginViewModel pagePlugin)
        {
            var result = false;
            using (var bso = new PagePluginBSO())
            {
                var item = new PagePlugin();
                // The view model is copied onto a new entity for Delete, so the data object sees
                // only what the view model's matching properties hold.
                item.InjectFrom(pagePlugin);
                result = bso.Delete(item);
            }
            return result;
        }

        public static PagePluginPropertyViewModel InsertPagePluginProperty(PagePluginPropertyViewModel pop)
        {
            using (PagePluginPropertyBso bso = new PagePluginPropertyBso())
            {
                var entity = new PagePluginProperty();
                entity.InjectFrom(pop);
                // UpdateDate is stamped with local time after InjectFrom, so any UpdateDate on the
                // incoming view model is overwritten.
                entity.UpdateDate = DateTime.Now;
                if (bso.Insert(entity) <= 0)
                {
                    return null;
                }

                // As in InsertPagePlugin, the Id left on the entity after Insert is copied onto
                // the incoming view model, which is then returned.
                pop.Id = entity.Id;
                return pop;
            }
        }


        #endregion


    }
}
