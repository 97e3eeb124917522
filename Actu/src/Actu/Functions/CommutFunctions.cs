/*
 * Exposes commutation-number worksheet functions to Excel through Excel-DNA, each one a thin
 * bridge to the same-named function in the Python module Actu_Functions, called through
 * Python.NET. Every method runs the same sequence: check the license through AddIn, take the
 * Python GIL, import the module, pass the Excel arguments on in their declared order, and cast the
 * result to double. The only state they share is the category constant and the class logger. Any
 * exception on that path is logged and returned to the cell as a text starting with "#ERROR " in
 * place of a number.
 */
using ActuAddin;
using ExcelDna.Integration;
using log4net;
using Python.Runtime;
using System;

namespace Actu.Functions
{
    /// <summary>
    /// Holds only static members, so Excel-DNA calls the methods without creating an instance.
    /// </summary>
    public class CommutFunctions
    {
        /// <summary>
        /// Groups every function below under one category in Excel's function wizard, because each
        /// attribute in this class uses this constant.
        /// </summary>
        private const string CATEGORY = "ACTU_COMMUT";
        /// <summary>
        /// One static logger serves every method. Each catch block writes the full exception here,
        /// while the cell shows only the message.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(CommutFunctions));

        #region VIE ENTIERE

        /// <summary>
        /// ExplicitRegistration = true means Excel-DNA does not register this method on its own; it
        /// appears in Excel only when registration code elsewhere includes it. The return type is
        /// object so the method can return either a double or the error string.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Dx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            // The try covers the license check, GIL acquisition, module import, the Python call
            // and the cast. A failure at any of these steps ends in the same catch block, so Excel
            // never sees an unhandled exception.
            try
            {
                // The license check runs on every call, before any Python work, so an unlicensed
                // session never imports the module.
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                // Python objects may only be touched while the GIL is held. The using block
                // releases it on normal return and when an exception leaves the block, so a failed
                // call does not leave the interpreter locked for the next cell.
                using (Py.GIL())
                {
                    // The import runs on every call. Python keeps loaded modules in sys.modules,
                    // so only the first call pays the load cost. A missing module raises here and
                    // ends up as an "#ERROR " string.
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // Arguments are positional, so their order must match the Python signature.
                    // With the default annee_nais of 0, a cell such as Dx(table, 60, 0.02) calls
                    // Dx(table, 60, 0.02, 0) in Python.
                    dynamic result = pyActufun.Dx(table, x, i, annee_nais);
                    // The cast stays inside the using block because converting the Python object
                    // needs the GIL. A Python float of 1234.5 comes back as 1234.5. A value that
                    // cannot convert throws and is caught below.
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception, including its stack trace, which the cell text does not
                // show.
                _logger.Error(ex);
                // Returns text rather than an Excel error value. If Python raises with the message
                // "bad age", the cell shows "#ERROR bad age", and ISERROR in the sheet will not
                // detect it.
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Same flow as Dx: same license check, GIL handling and error string, with only the Python
        /// function name changed.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Nx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // Passes table, age, rate and birth year in that order; reordering the Excel
                    // parameters without changing this call would silently shift the values Python
                    // receives.
                    dynamic result = pyActufun.Nx(table, x, i, annee_nais);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Follows the single-life pattern: one table, one age, one rate and an optional birth year
        /// that defaults to 0.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Rx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // The Python function name is resolved by the dynamic binder at run time. If
                    // the module does not define Rx, the exception is caught and shown as an
                    // "#ERROR " string.
                    dynamic result = pyActufun.Rx(table, x, i, annee_nais);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Signature identical to the other single-life functions. A change to one parameter list
        /// should be mirrored in the others to keep the worksheet functions consistent.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Sx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // The result is cast to double, so a Python function that returns None or a
                    // sequence makes this cell show an "#ERROR " string, not a partial value.
                    dynamic result = pyActufun.Sx(table, x, i, annee_nais);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Same wrapper as the others in this region, calling Mx in Actu_Functions.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Mx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // The int age and the int birth year pass through Python.NET as Python
                    // integers, and the double rate as a float.
                    dynamic result = pyActufun.Mx(table, x, i, annee_nais);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Last single-life wrapper; it calls Cx with the same four positional arguments.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Cx(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
          [ExcelArgument(Description = "Age")] int x,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // Each call imports and invokes the module independently, so recalculating
                    // many cells repeats the GIL acquisition once per cell.
                    dynamic result = pyActufun.Cx(table, x, i, annee_nais);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }
        #endregion

        #region VIE CONJOINTE

        /// <summary>
        /// Joint-life variant: it takes a table and an age for each of two heads. Unlike the
        /// single-life methods, the optional birth years are double, defaulting to 0.0.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Dxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            // Error handling matches the single-life methods: any failure, including a license
            // failure, becomes a logged exception and an "#ERROR " string.
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // Seven positional arguments in the order table_x, table_y, x, y, i,
                    // annee_nais_x, annee_nais_y. Omitting both birth years sends 0.0 and 0.0 to
                    // Python.
                    dynamic result = pyActufun.Dxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Same joint-life parameter list as Dxy; it differs only in the Python function it calls.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Nxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // If Python receives the two tables swapped relative to the ages, it still
                    // runs without error. Keeping table_x paired with x in this order is the only
                    // thing that ties each table to its head.
                    dynamic result = pyActufun.Nxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Joint-life wrapper that calls Cxy with the same seven arguments.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Cxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // The birth years go to Python as floats, because these parameters are double,
                    // not int as in the single-life methods.
                    dynamic result = pyActufun.Cxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Same joint-life wrapper pattern, calling Rxy.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Rxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // Blocks until the Python call returns while holding the GIL, so other threads
                    // that need Python wait for this cell.
                    dynamic result = pyActufun.Rxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Joint-life wrapper that calls Sxy. Its argument list and error path are identical to the
        /// other joint-life methods.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Sxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // A conversion failure here, or an exception raised inside Sxy, is caught
                    // below and never reaches Excel as an exception.
                    dynamic result = pyActufun.Sxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Last joint-life wrapper; it calls Mxy with the same argument order as Dxy.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le nombre de commutation")]
        public static object Mxy(
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
          [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
          [ExcelArgument(Description = "Age de la tête x")] int x,
          [ExcelArgument(Description = "Age de la tête y")] int y,
          [ExcelArgument(Description = "Taux d'actualisation")] double i,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
          [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0
        )
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic pyActufun = Py.Import("Actu_Functions");
                    // The result has to be a value Python.NET can convert to double, or the cast
                    // on the next line throws.
                    dynamic result = pyActufun.Mxy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)result;
                }
            }
            catch (Exception ex)
            {
                // Logging happens before the string is built, so the log keeps the exception even
                // though the cell shows only its message.
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }
        #endregion
    }
}
