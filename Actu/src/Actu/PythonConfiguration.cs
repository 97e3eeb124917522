/*
 * Starts an embedded CPython runtime from a folder beside the .xll. It loads python38.dll by
 * absolute path through the Win32 LoadLibrary call, sets PYTHONHOME and PYTHONPATH, points
 * pythonnet at that DLL, initializes the engine and appends the script and site-packages folders
 * to sys.path. It must run before any Py.Import, and AddIn.AutoOpen calls it first. Errors are
 * logged rather than thrown, so the caller continues with the engine possibly uninitialized.
 */
using Python.Runtime;
using System;
using System.IO;
using log4net;
using System.Runtime.InteropServices;
using ExcelDna.Integration;

namespace Actu
{
    public static class PythonConfiguration
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PythonConfiguration));

        // Declare the function from kernel32.dll
        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpFileName);

        public static void InitializePython()
        {
            // Set paths
            var xllPath = Path.GetDirectoryName(ExcelDnaUtil.XllPath);
            // For an .xll in C:\Addin this yields C:\Addin\Python\Installation, and the scripts
            // resolve to C:\Addin\Python\Scripts.
            var pythonPath = Path.GetFullPath(Path.Combine(xllPath, "Python\\Installation"));
            var pythonPath_scripts = Path.GetFullPath(Path.Combine(xllPath, "Python\\Scripts"));
            var sitePkgsPath = Path.Combine(pythonPath, "Lib\\site-packages");

            try
            {
                _logger.Info("Initializing python engine");
                // Load python38.dll
                string dllPath = Path.Combine(pythonPath, "python38.dll");
                IntPtr handle = LoadLibrary(dllPath);

                // A zero handle means the load failed; the exception thrown here is caught below
                // and only logged.
                if (handle == IntPtr.Zero)
                {
                    throw new DllNotFoundException("Failed to load DLL " + dllPath + ". Check the path");
                }

                // Set before Initialize because the interpreter reads these variables at startup.
                Environment.SetEnvironmentVariable("PYTHONHOME", pythonPath);
                Environment.SetEnvironmentVariable("PYTHONPATH", pythonPath_scripts);
                Runtime.PythonDLL = dllPath;
                PythonEngine.Initialize();

                dynamic sys = Py.Import("sys");
                // Appended after initialization, so these folders are searched after the
                // interpreter's default entries, including the win32 subfolders of site-packages.
                sys.path.append(pythonPath_scripts);
                sys.path.append(sitePkgsPath);
                sys.path.append(Path.Combine(sitePkgsPath, "win32"));
                sys.path.append(Path.Combine(sitePkgsPath, "win32\\lib"));

                _logger.Info("Python engine successfully initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }

}
