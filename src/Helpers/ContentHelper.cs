/*
 * Looks up a field name in the supplied NameValueCollection, which yields null when the name is
 * absent.
 */
using System.Collections.Specialized;
namespace BLL.Helpers
{
    public class ContentHelper
    {
        private NameValueCollection _FieldNames;
        public ContentHelper(NameValueCollection fieldnames)
        {
            _FieldNames = fieldnames;
        }
        public string GetCurrentColumn(string fieldname)
        {
            return _FieldNames.Get(fieldname);
        }
    }
}
