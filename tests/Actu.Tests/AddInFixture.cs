using ExcelDna.Registration;
using ExcelHost;
using LicenseManagement;
using System.Reflection;

namespace Actu.Tests
{
    /// <summary>
    /// Starts the add-in once, as the Excel host stand-in does, and calls the registered worksheet
    /// functions by name. The licence status is set here, through reflection, never by product code.
    /// </summary>
    public static class Excel
    {
        public static readonly HostObject App = HostObject.CreateApplication();
        public static readonly object Workbook;

        static Excel()
        {
            HostObject.Start(App);
            Workbook = App.Open();
        }

        public static void SetLicense(LicenseStatusInformation status) =>
            typeof(AddIn).GetField("_licenseStatusInformation", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, status);

        /// <summary>Calls a worksheet function with a valid licence status.</summary>
        public static object Call(string name, params object[] args)
        {
            SetLicense(new LicenseStatusInformation { LicenseStatus = LicenseStatus.Valid });
            return ExcelRegistration.Call(name, args);
        }

        public static double Num(string name, params object[] args)
        {
            var result = Call(name, args);
            Xunit.Assert.IsType<double>(result);
            return (double)result;
        }

        public static double[] Vector(string name, params object[] args) =>
            System.Array.ConvertAll((object[])Call(name, args), v => (double)v);
    }
}
