/*
 * Outcome types that operations hand back. These are enums of result and notification codes,
 * several with aliased names, plus an Alert message and result objects for inserts, updates,
 * data-source queries, approval pre-checks and general operations. Each object starts with an
 * empty alert list. OperationResult derives its ResultType from its ResultCode until a ResultType
 * is assigned.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace MCMS.Common.Result
{
    /// <summary>
    /// Outcome of an operation. Ok, Valid, Success, Successful and Başarılı are one value.
    /// </summary>
    public enum ResultType
    {
        /// <summary>
        /// The aliases share value 0, so a switch may list only one of them, and which name
        /// ToString gives for 0 is not fixed.
        /// </summary>
        Success = 0,
        Ok = Success,
        Valid = Success,
        Successful = Success,
        Başarılı = Success,
        Error = 1,
        Failed = 2,
        Giriş = 3
    }

    /// <summary>
    /// Outcome code of a data-source operation; Success and Successful are one value and the default.
    /// </summary>
    public enum ResultCode
    {
        /// <summary>
        /// As value 0, Successful is also what an unset ResultCode field holds.
        /// </summary>
        Successful = 0,
        Success = Successful,
        Error = 1,
        Exception = 2,
        ExceptionOccuried = 3,
        SaveException = 4,
        NotFound = 5,
        Empty = 6,
        ObjectNull = 7,
        KeyCanNotBeNull = 8,
        DataSourceNotFound = 9,
        JSonError = 10,
        FailedWorkflow = 11
    }

    public enum NotificationType
    {
        Success = 0,
        Info = 1,
        Error = 2,
        Failed = 3,
        Fail = Failed
    }

    public class Alert
    {
        public Alert()
        {
        }

        public Alert(string message, NotificationType notificationType)
        {
            Message = message;
            NotificationType = notificationType;
        }

        public string Message { get; set; }
        public NotificationType NotificationType { get; set; }
    }

    public class InsertResult
    {
        public InsertResult()
        {
            // Alerts starts empty so callers can add to it without a null check; ResultType starts
            // at 0, i.e. Success.
            Alerts = new List<Alert>();
        }

        public ResultType ResultType { get; set; }
        public List<Alert> Alerts { get; set; }
        public System.Guid ContentId { get; set; }
        public int InsertedId { get; set; }
    }

    public class UpdateResult
    {
        public UpdateResult()
        {
            Alerts = new List<Alert>();
        }

        public ResultType ResultType { get; set; }
        public List<Alert> Alerts { get; set; }
        public int AffectedRows { get; set; }
    }

    /// <summary>
    /// Result of SQL generation and list writes. ResultType follows ResultCode until it is set.
    /// </summary>
    public class OperationResult
    {
        /// <summary>
        /// Null until ResultType is assigned; after that the getter no longer follows ResultCode.
        /// </summary>
        private ResultType? _resultType;

        public OperationResult(ResultCode resultCode)
        {
            ResultCode = resultCode;
            Alerts = new List<Alert>();
        }

        /// <summary>
        /// ResultCode becomes Successful, so the given type is stored explicitly. E.g. new
        /// OperationResult(ResultType.Error) keeps reading Error even though its code says
        /// Successful.
        /// </summary>
        public OperationResult(ResultType resultType) : this(ResultCode.Successful)
        {
            ResultType = resultType;
        }

        public ResultCode ResultCode { get; set; }

        public ResultType ResultType
        {
            // E.g. ResultCode.NotFound with nothing assigned reads as Failed, never Error;
            // ResultCode.Successful reads as Successful.
            get { return _resultType ?? (ResultCode == ResultCode.Successful ? ResultType.Successful : ResultType.Failed); }
            set { _resultType = value; }
        }

        public string Title { get; set; }
        public string Text { get; set; }
        public object Entity { get; set; }
        public List<Alert> Alerts { get; set; }
    }

    public class MDataSourceResult
    {
        public MDataSourceResult()
        {
            // OutParameters stays null until a caller sets it.
            ResultCode = ResultCode.Successful;
            Results = new List<DataTable>();
        }

        public ResultCode ResultCode { get; set; }
        public string ResultMessage { get; set; }
        public string Sql { get; set; }
        public List<DataTable> Results { get; set; }
        public NameValueCollection OutParameters { get; set; }
    }

    /// <summary>
    /// Answer of a data-change handler before an approval: whether the approval goes on, and why not.
    /// </summary>
    public class ApproveBeforeResult
    {
        public ApproveBeforeResult()
        {
            Alerts = new List<Alert>();
            ResultType = ResultType.Success;
            // The approval goes on by default; a handler stops it by setting IsContinue to false.
            IsContinue = true;
        }

        public List<Alert> Alerts { get; set; }
        public ResultType ResultType { get; set; }
        public bool IsContinue { get; set; }
    }
}
