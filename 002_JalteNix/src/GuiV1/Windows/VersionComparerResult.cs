namespace GuiV1.Windows
{
    /// <summary>
    /// The sign of VersionComparer.CompareVersionsInt.
    /// </summary>
    public enum VersionComparerResult
    {
        SecondIsNewer = -1,
        Equal = 0,
        FirstIsNewer = 1
    }
}
