namespace GURU2.Data
{
    /// <summary>
    /// One navigation step of a DataBinding: by time, by level within the same kind of layer, or
    /// up and down the levels of the selected dataset.
    /// </summary>
    public enum DataBindingMove
    {
        NextByTime,
        PreviousByTime,
        NextByLevel,
        PreviousByLevel,
        UpLevel,
        DownLevel,
        HighestLevel,
        LowestLevel
    }
}
