namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The Excel application, with only the members the add-in calls: the open workbooks and the
    /// workbook events.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.Application")]
    public interface Application
    {
        Workbooks Workbooks { get; }
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
    }

    /// <summary>
    /// The collection of open workbooks; enumerating it yields each Workbook.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.Workbooks")]
    public interface Workbooks : global::System.Collections.IEnumerable
    {
    }

    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.Workbook")]
    public interface Workbook
    {
    }
}
