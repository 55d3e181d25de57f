namespace MCMS.Common.ControlTypes
{
    /// <summary>
    /// Column type codes of a list's system columns (see DataSourceManager.GetDataTypes).
    /// </summary>
    public enum DataType
    {
        SingleLineText = 1,
        KeyField = 21,
        InsertTimeStamp = 22
    }

    public enum ListTypes
    {
        LookUp = 3
    }
}
