using System;
using System.Collections.Specialized;
using MCMS.Common.Result;

namespace MCMS.Common.Runtime.EventChange
{
    public enum DataState
    {
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    /// <summary>
    /// Runs the data-change handlers of a list around an approval. No handlers are registered in this
    /// layer, so an approval always goes on and nothing is added after it.
    /// </summary>
    public class DataChangeExecuter
    {
        public ApproveBeforeResult BeforeApprove(string tableName, NameValueCollection values, DataState state)
        {
            return new ApproveBeforeResult();
        }

        public ApproveBeforeResult AfterApprove(string tableName, NameValueCollection values, Guid contentId, Guid siteLanguageId, DataState state)
        {
            return new ApproveBeforeResult();
        }
    }
}
