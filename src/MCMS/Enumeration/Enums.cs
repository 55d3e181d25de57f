namespace MCMS.Common.Models.Enumeration
{
    /// <summary>
    /// Where a user stands towards a list item's task. The short names are aliases of the long ones.
    /// </summary>
    public enum ListItemTaskStatus
    {
        UserIsSuitedContentIsAssignedToSomebodyElse = 1,
        UserIsSuitedContentIsAssignedToUser = 2,
        EditTask = UserIsSuitedContentIsAssignedToUser,
        Updatable = UserIsSuitedContentIsAssignedToUser,
        Assigned = UserIsSuitedContentIsAssignedToUser,
        UserIsSuitedContentIsNotAssignedToAnyone = 3,
        NewTask = UserIsSuitedContentIsNotAssignedToAnyone,
        NotTaken = UserIsSuitedContentIsNotAssignedToAnyone,
        FreeToStart = UserIsSuitedContentIsNotAssignedToAnyone,
        UserIsNotSuitedNoThingToDo = 4
    }

    /// <summary>
    /// Column type codes used on insert (see DataSourceManager.GetDataTypes).
    /// </summary>
    public enum CmsColumnType
    {
        Date = 9,
        Password = 17,
        Money = 19,
        DateTime = 22,
        Summernote = 24,
        HTML = 3,
        Files = 26
    }

    /// <summary>
    /// TaskHistory.ActionType codes written when an item is inserted.
    /// </summary>
    public enum TaskHistoryType
    {
        ListItemCreated = 1,
        TakeTask = 2,
        TransitionedToFixTask = 4
    }

    /// <summary>
    /// Column type codes used on update; the same codes as CmsColumnType.
    /// </summary>
    public static class EditorType
    {
        public const int TextArea = 3;
        public const int Date = 9;
        public const int Password = 17;
        public const int Decimal = 19;
        public const int DateTime = 22;
        public const int RichText = 24;
        public const int File = 26;
    }
}
