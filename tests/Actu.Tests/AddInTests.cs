using ExcelDna.Registration;
using Python.Runtime;
using Xunit;

namespace Actu.Tests
{
    public class AddInTests
    {
        [Fact]
        public void AutoOpenRegistersTheWorksheetFunctionsAndLoadsTheTables()
        {
            Assert.NotNull(Excel.App);
            // 64 is the registry size after AutoOpen, so adding or removing a worksheet function
            // changes this figure.
            Assert.Equal(64, ExcelRegistration.Registered.Count);
            Assert.Equal(85538.0, Excel.Num("lx", "TH0002DC", 60));
        }

        [Fact]
        public void AWorksheetFunctionWithoutLicenceReturnsItsErrorText()
        {
            Assert.NotNull(Excel.App);
            // Excel.Call would set the status back to valid, so the calls below go straight to
            // ExcelRegistration.
            Excel.SetLicense(null);
            Assert.StartsWith("#ERROR ", (string)ExcelRegistration.Call("qx", "TH0002DC", 60.0));
            // edit_table returns a 2-D array, and the error text sits in its first cell.
            Assert.Equal("#ERROR ", ((object[,])ExcelRegistration.Call("edit_table", "0"))[0, 0].ToString().Substring(0, 7));
        }

        [Fact]
        public void ClosingTheLastWorkbookClosesTheTables()
        {
            Assert.NotNull(Excel.App);
            using (Py.GIL())
                Assert.False(Py.Import("Excel_Manager").GetAttr("ExcelManager").GetAttr("workbook").IsNone());
            // Opening and closing a second workbook leaves the fixture's workbook open, so the
            // module's workbook must still be set.
            var other = Excel.App.Open(true);
            Excel.App.Close(other);
            using (Py.GIL())
                Assert.False(Py.Import("Excel_Manager").GetAttr("ExcelManager").GetAttr("workbook").IsNone());
            // the user cancels the close at the save prompt: the workbook stays open, and so do the tables
            Excel.App.Close(Excel.Workbook, cancelAtSavePrompt: true);
            using (Py.GIL())
                Assert.False(Py.Import("Excel_Manager").GetAttr("ExcelManager").GetAttr("workbook").IsNone());
            // Only this close, of the last open workbook, is expected to leave the module's
            // workbook as None.
            Excel.App.Close(Excel.Workbook);
            using (Py.GIL())
                Assert.True(Py.Import("Excel_Manager").GetAttr("ExcelManager").GetAttr("workbook").IsNone());
            // the tables stay loaded in the module
            Assert.Equal(85538.0, Excel.Num("lx", "TH0002DC", 60));
        }
    }
}
