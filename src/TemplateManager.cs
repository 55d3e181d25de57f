/*
 * Thin static layer over the template BSOs, each call opening and disposing its own BSO. A
 * template, its areas and its data rows are saved together in one InsertUpdateTemplate call and
 * read back separately by template id.
 */
using MCMS.BOL.Template;
using MCMS.Common.Models.ViewModels;
using System.Collections.Generic;

namespace BLL
{
    public class TemplateManager
    {
        public static void SaveTemplate(TemplatesView temp, List<TemplateAreaView> tempareas, List<TemplateDatasView> tempdatas)
        {
            using (var bso = new TemplatesBSO())
            {
                bso.InsertUpdateTemplate(temp, tempareas, tempdatas);
            }
        }


        /// <summary>
        /// Each reader uses a different BSO type, so reading a whole template takes three separate
        /// calls and instances.
        /// </summary>
        public static List<TemplateDatasView> GetTemplateData(int TemplateId)
        {
            using (var bso = new TemplateDatasBSO())
            {
                return bso.GetTemplateData(TemplateId);
            }
        }

        public static TemplatesView GetTemplate(int TemplateId)
        {
            using (var bso = new TemplatesBSO())
            {
                return bso.GetTemplate(TemplateId);
            }
        }

        public static List<TemplateAreaView> GetTemplateArea(int TemplateId)
        {
            using (var bso = new TemplateAreaBSO())
            {
                return bso.GetTemplateArea(TemplateId);
            }
        }
    }
}
