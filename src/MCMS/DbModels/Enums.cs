namespace MCMS.Common.Models.DbModels
{
    /// <summary>
    /// Task.TaskType. An unpublish task is a transition: its last approval takes the content off the live table.
    /// </summary>
    public enum TaskType
    {
        NewTask = 1,
        ListItem = 2,
        Transition = 3,
        Unpublish = Transition,
        Delete = 4
    }

    /// <summary>
    /// TaskHistory.ActionType codes written by the approval flow.
    /// </summary>
    public enum TaskActionType
    {
        Approved = 64,
        PublishFinished = 256
    }

    /// <summary>
    /// Column type codes, as DataSourceManager.GetDataTypes defines them.
    /// </summary>
    public enum FieldTypes
    {
        DateTime = 9,
        Decimal = 19,
        MultiDateTime = 22,
        Time = 23,
        CheckBox = 25
    }

    /// <summary>
    /// Column types whose values can be made unique by a generated suffix. SeoUrl and Tags have no code
    /// in GetDataTypes.
    /// </summary>
    public enum ListColumnTypes
    {
        String = 1,
        Text = 8,
        Integer = 21,
        SeoUrl = 101,
        Tags = 102
    }
}
