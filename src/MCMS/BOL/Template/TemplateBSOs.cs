/*
 * Stores page templates with their areas and data items, each kind through its own repository over
 * its own context. InsertUpdateTemplate saves the template row first and then swaps its child
 * rows; the two readers return a template's areas or data items in Id order.
 */
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL.Template
{
    public class TemplatesBSO : BSO<Templates>
    {
        /// <summary>
        /// Inserts the template (Id 0) or updates it, then replaces its areas and data items with the
        /// given ones.
        /// </summary>
        public void InsertUpdateTemplate(TemplatesView template, List<TemplateAreaView> areas, List<TemplateDatasView> datas)
        {
            // InjectFrom copies the view's matching properties onto a new, untracked entity, which
            // Update attaches as modified.
            var entity = (Templates)new Templates().InjectFrom(template);
            // Id 0 marks a new template; once Insert saves, the entity holds the key the database
            // set, and that key is copied back onto the caller's view.
            if (entity.Id == 0)
                Insert(entity);
            else
                Update(entity);
            template.Id = entity.Id;

            // The old child rows are loaded and marked deleted, then written with the additions in
            // one SaveChanges, apart from the template's own save.
            Context.TemplateAreas.RemoveRange(Context.TemplateAreas.Where(a => a.TemplateId == entity.Id));
            Context.TemplateDatas.RemoveRange(Context.TemplateDatas.Where(d => d.TemplateId == entity.Id));
            // A null list counts as empty and so clears every area of the template.
            foreach (var area in areas ?? new List<TemplateAreaView>())
            {
                // TemplateId is set on the view first so that both the view and the copied entity
                // point at the saved template.
                area.TemplateId = entity.Id;
                Context.TemplateAreas.Add((TemplateArea)new TemplateArea().InjectFrom(area));
            }
            foreach (var data in datas ?? new List<TemplateDatasView>())
            {
                data.TemplateId = entity.Id;
                Context.TemplateDatas.Add((TemplateDatas)new TemplateDatas().InjectFrom(data));
            }
            Context.SaveChanges();
        }

        public TemplatesView GetTemplate(int templateId)
        {
            var template = Find(t => t.Id == templateId);
            return template == null ? null : (TemplatesView)new TemplatesView().InjectFrom(template);
        }
    }

    public class TemplateAreaBSO : BSO<TemplateArea>
    {
        public List<TemplateAreaView> GetTemplateArea(int templateId)
        {
            return GetList<int>(a => a.TemplateId == templateId, a => a.Id).ToModel<TemplateArea, TemplateAreaView>();
        }
    }

    public class TemplateDatasBSO : BSO<TemplateDatas>
    {
        public List<TemplateDatasView> GetTemplateData(int templateId)
        {
            return GetList<int>(d => d.TemplateId == templateId, d => d.Id).ToModel<TemplateDatas, TemplateDatasView>();
        }
    }
}
