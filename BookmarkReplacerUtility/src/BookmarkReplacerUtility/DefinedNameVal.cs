namespace BookmarkReplacerUtility
{
    /// <summary>
    /// A defined name of a workbook split into its sheet and its absolute cell range; the end
    /// column and row stay null for a single cell.
    /// </summary>
    public class DefinedNameVal
    {
        public string Key { get; set; }
        public string SheetName { get; set; }
        public string StartColumn { get; set; }
        public string StartRow { get; set; }
        public string EndColumn { get; set; }
        public string EndRow { get; set; }
    }
}
