/*
 * Runs the Excel-DNA lifecycle of the add-in. The constructor configures log4net from a file
 * beside the .xll and creates an instance manager that is handed AutoClose. AutoOpen then resolves
 * the workbook path, starts the embedded Python runtime and releases its lock, registers the
 * worksheet functions, has Python modules load the tables, installs IntelliSense and reads the
 * license into a static field that ValidateLicense checks later. AutoClose, also reached through
 * Dispose, closes the tables through Python and uninstalls IntelliSense. Failures in these steps
 * are caught and logged instead of reaching Excel.
 */
using ExcelDna.Integration;
using ExcelDna.Registration;
using log4net;
using System;
using System.IO;
using ExcelDna.IntelliSense;
using ActuAddin;
using Python.Runtime;
using System.Windows.Forms;

namespace Actu
{
    public class AddIn : IExcelAddIn, IDisposable
    {
        /// <summary>
        /// Set in AutoOpen before LoadRegulatoryTables reads it; it stays null if AutoOpen fails
        /// earlier.
        /// </summary>
        string _regulatoryTablesWorkbookPath;
        private ExcelInstanceManager _excelInstanceManager;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AddIn));
        /// <summary>
        /// Static so that the static ValidateLicense can read it; stays null when no license file
        /// exists or reading it fails.
        /// </summary>
        private static global::LicenseManagement.LicenseStatusInformation _licenseStatusInformation = null;

        public AddIn()
        {
            try
            {

                // Resolved from the .xll directory, so logging setup does not depend on the
                // process's current directory.
                var log4NetFile = new FileInfo(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ExcelDnaUtil.XllPath), "log4net.config")));
                log4net.Config.XmlConfigurator.Configure(log4NetFile);
                _logger.Info("Ctor");
                _excelInstanceManager = new ExcelInstanceManager(AutoClose);
            }
            catch (Exception ex)
            {
                // Swallowed so the add-in still loads; if configuration throws first, the instance
                // manager is never created.
                _logger.Error(ex);
            }
        }

        public void AutoOpen()
        {
            try
            {
                _logger.Info(nameof(AutoOpen));

                // Set paths
                var xllPath = Path.GetDirectoryName(ExcelDnaUtil.XllPath);
                // GetFullPath collapses the relative segment, e.g. an .xll in C:\Addin gives
                // C:\Addin\Excel\Actu.xlsx.
                _regulatoryTablesWorkbookPath = Path.GetFullPath(Path.Combine(xllPath, ".\\Excel\\Actu.xlsx"));


                // Initialize Python
                PythonConfiguration.InitializePython();

                // Releases the GIL held by this thread after initialization, so any later Python
                // call must first take it with Py.GIL(), as the table methods do.
                PythonEngine.BeginAllowThreads();

                RegisterFunctions();

                // An exception from any step above jumps to the catch, skipping IntelliSense and
                // license setup, so ValidateLicense then rejects every call.
                LoadRegulatoryTables();

                // Intellisense
                IntelliSenseServer.Install();

                // Init license status
                InitLicenseStatus();

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        internal void InitLicenseStatus()
        {
            try
            {
                // The license file is looked up in the user profile folder, while the public key
                // sits next to the .xll.
                string localAppDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                string assemblyDirectory = Path.GetDirectoryName(ExcelDnaUtil.XllPath);
                string pathToLicenseFile = Path.GetFullPath(Path.Combine(localAppDataDirectory, "ActuEasy.lic"));
                string pathToPublicKeyXml = Path.GetFullPath(Path.Combine(assemblyDirectory, "PublicKey.xml"));

                if (!File.Exists(pathToLicenseFile))
                {
                    // A missing file is not an error here: the status stays null and
                    // ValidateLicense reports the absence when it runs.
                    return;
                }

                // initialize License
                var license = global::LicenseManagement.License.DeserializeFromJson(File.ReadAllText(pathToLicenseFile));
                var publicKey = File.ReadAllText(pathToPublicKeyXml);

                // Passes the deserialized license, the public key text and a fixed identifier
                // string, then keeps the result for the whole session.
                AddIn._licenseStatusInformation = global::LicenseManagement.LicenseManager.GetLicenseInformation(license, publicKey, "ActuEasy.Addin");

            }
            catch (Exception ex)
            {
                // Unreadable files, bad JSON or a missing key file all land here: the error is
                // logged, a dialog is shown, and the status keeps its previous value.
                _logger.Error(ex);
                MessageBox.Show("Erreur lors de la validation de votre licence ActuEasy. Veuillez contacter l'équipe ActuEasy pour résoudre le problème.", "Erreur Licence ActuAddin",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when a status exists and IsValid is set; each false path first shows a
        /// modal error dialog, and the invalid case includes the status Message.
        /// </summary>
        internal static bool ValidateLicense()
        {

            if (AddIn._licenseStatusInformation is null)
            {
                MessageBox.Show("Vous ne disposez pas de licence ActuEasy. Veuillez contacter l'équipe ActuEasy pour acquérir une licence valide.", "Licence ActuEasy Invalide",
                MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            };

            if (!AddIn._licenseStatusInformation.IsValid)
            {
                MessageBox.Show($"{AddIn._licenseStatusInformation.Message} Veuillez contacter l'équipe ActuEasy pour acquérir une licence valide.", "Licence ActuEasy Invalide",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        internal static void ThrowInvalidLicense()
        {
            throw new Exception("Invalide License") ;
        }

        public void AutoClose()
        {
            _logger.Info(nameof(AutoClose));
            CloseRegulatoryTables();
            IntelliSenseServer.Uninstall();
            _excelInstanceManager = null;
        }

        private void LoadRegulatoryTables()
        {
            try
            {
                _logger.Info("Loading regulatory tables");
                // The GIL must be held because AutoOpen released it with BeginAllowThreads.
                using (Py.GIL())
                {
                    // The module is found through the script folders that InitializePython
                    // appended to sys.path.
                    dynamic excelManager = Py.Import("Excel_Manager");
                    dynamic app = excelManager.ExcelManager();
                    app.initialize();
                    app.open_workbook(_regulatoryTablesWorkbookPath);
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Called only after the workbook has been opened in the same GIL block.
                    actuFunctions._load_tables();
                }
                _logger.Info("Regulatory tables successfully loaded");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void CloseRegulatoryTables()
        {
            try
            {
                _logger.Info("Closing regulatory tables");
                // Takes the GIL for the same reason as loading; any Python error is logged and
                // AutoClose goes on to uninstall IntelliSense.
                using (Py.GIL())
                {
                    dynamic excelManager = Py.Import("Excel_Manager");
                    var app = excelManager.ExcelManager();
                    app.close_workbook();
                    app.quit_excel();
                }
                _logger.Info("Regulatory tables successfully closed");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void RegisterFunctions()
        {
            // Functions found by ExcelRegistration pass through ParamsRegistration before
            // registration, so params-array parameters are registered with a variable number of
            // arguments.
            ExcelRegistration.RegisterFunctions(ParamsRegistration.ProcessParamsRegistrations(ExcelRegistration.GetExcelFunctions()));
        }

        public void Dispose()
        {
            // Disposal performs the same shutdown as AutoClose.
            this.AutoClose();
        }

    }
}
