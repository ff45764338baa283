namespace DNAIndexBuilder
{
    /// <summary>
    /// The numeric values are explicit, so any stored or compared numbers keep their meaning.
    /// </summary>
    public enum IndexState
    {
        Normal = 0,
        Aggressive = 1,
        Missing = 2,
        Deleted = 3,
        OutOfSync = 4
    }
}
