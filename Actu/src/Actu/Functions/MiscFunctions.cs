/*
 * Exposes Excel worksheet functions that forward their arguments to Python functions through
 * Python.NET and turn the Python result back into a cell value or array. Each public function
 * first runs the add-in licence check, then takes the Python GIL around every use of a Python
 * object. Scalar functions call the "Actu_Functions" module and cast the result to double. Matrix
 * functions call the "Actu" module and pass data through the Utils converters, and two of them run
 * their Python call in the background with ExcelAsyncUtil.Run. Failures are logged and returned as
 * "#ERROR " text, so the message shows in the cell instead of an Excel error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActuAddin;
using ExcelDna.Integration;
using Python.Runtime;

namespace Actu.Functions
{
    public class MiscFunctions
    {
        /// <summary>
        /// Category shown in Excel's function wizard for every function in this class.
        /// </summary>
        private const string CATEGORY = "ACTU_DIV";

        /// <summary>
        /// Shared logger for all functions here; the catch blocks use it for errors only.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(MiscFunctions));

        /// <summary>
        /// ExplicitRegistration keeps Excel-DNA from registering this function automatically, so it
        /// appears in Excel only when registered explicitly. Returns object so a cell can receive
        /// either a number or error text.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true)]
        public static object Vxk(string table, int x, int k, int n, int alpha, int lambda, double gamma, double ta, double COT_EP_NET, double COT_DC,
            double i, int mk, int f, double K_DC, int mixte, int SPP, int annee_nais, int gamma_op=0)
        {
            try
            {
                // A failed licence check calls ThrowInvalidLicense before any Python code runs;
                // anything it throws is handled by the catch below like any other error.
                if (! AddIn.ValidateLicense() )
                    AddIn.ThrowInvalidLicense();
                // The GIL must be held while importing, calling or converting Python objects;
                // disposing the handle at the end of the block releases it.
                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    // All eighteen arguments go positionally, so their order must match the Python
                    // signature of Vxk; gamma_op is 0 when the cell leaves it out.
                    dynamic result = pyModule.Vxk(table, x,k,n, alpha, lambda, gamma,ta, COT_EP_NET, COT_DC,i,mk,f, K_DC,mixte,SPP,annee_nais, gamma_op);
                    // If the Python result cannot be converted to double, the cast throws and the
                    // cell shows the error text instead.
                    return (double)result;

                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Errors come back as text, not as an Excel error value, so the message is visible
                // in the cell.
                return "#ERROR " + ex.Message;
            }
        }

        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Applique la fonction à plusieurs têtes simultanément, ce qui permet un traitement plus rapide que des appels unitaires)")]
        public static object Func_by_matrix([ExcelArgument(Description = "Nom de la fonction")] string function,
            [ExcelArgument(Description = "Matrice intégrant l'ensemble des valeurs nécessaires au calcul unitaire (pemière ligne : tête 1 etc …)")] object[,] range)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                // The module is imported on the calling thread while the GIL is held, then
                // captured by the delegate below; the delegate takes the GIL again because
                // ExcelAsyncUtil.Run executes it later on another thread.
                dynamic pyModule;
                using (Py.GIL())
                {
                    pyModule = Py.Import("Actu");
                }
                // The range is converted once, before the task starts, and the delegate captures
                // the converted matrix.
                var matrix = Utils.ToMatrixAcceptableByPython(range);

                // The async call is keyed by the name, the function argument and the range, so two
                // cells with the same function but different ranges each get their own task and
                // result.
                object resultat = ExcelAsyncUtil.Run("Func_by_matrix", new object[] { function, range }, delegate
                {
                    // Exceptions inside the background task are returned as a 1x1 error array
                    // rather than thrown, and they are not logged.
                    try
                    {
                        using (Py.GIL())
                        {
                            dynamic res = pyModule.Func_by_matrix(function, matrix);
                            return Utils.ToMatrixAcceptableByCSharp(res);
                        }
                    }
                    catch (Exception ex)
                    {
                        return new object[,] { { "#ERROR " + ex.Message } };
                    }
                });

                // While the task is still running, ExcelAsyncUtil.Run returns #N/A; that value is
                // replaced with a progress message, and Excel recalculates the cell when the
                // result arrives.
                if (resultat is ExcelError && (ExcelError)resultat == ExcelError.ExcelErrorNA)
                {
                    return "Calcul en cours...";
                }

                // Once finished, this is the converted Python matrix or the 1x1 error array from
                // the delegate.
                return resultat;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Covers the licence check, the import and the conversion done before the task
                // starts.
                return new object[,] { { "#ERROR " + ex.Message } };
            }
        }

        /// <summary>
        /// Same flow as Func_by_matrix, but calls the Python s_Func_by_matrix; per its description,
        /// the first column of the range holds the annuity or capital amounts.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Applique la fonction unitaire sur plusieurs têtes en intégrant le montant des capitaux/rentes sur la première colonne")]
        public static object s_Func_by_matrix([ExcelArgument(Description = "Nom de la fonction")] string function,
            [ExcelArgument(Description = "En première colonne le montant des rentes ou capitaux puis l'input nécessaire au calcul du coefficient actuariel ou du cash flow unitai (ligne 1 : tête 1…)")] object[,] range)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                dynamic pyModule;
                using (Py.GIL())
                {
                    pyModule = Py.Import("Actu");
                }
                var matrix = Utils.ToMatrixAcceptableByPython(range);

                // Keyed by this function's own name, so its tasks stay separate from
                // Func_by_matrix tasks that have the same arguments.
                object resultat = ExcelAsyncUtil.Run("s_Func_by_matrix", new object[] { function, range }, delegate
                {
                    try
                    {
                        using (Py.GIL())
                        {
                            dynamic res = pyModule.s_Func_by_matrix(function, matrix);
                            return Utils.ToMatrixAcceptableByCSharp(res);
                        }
                    }
                    catch (Exception ex)
                    {
                        return new object[,] { { "#ERROR " + ex.Message } };
                    }
                });

                if (resultat is ExcelError && (ExcelError)resultat == ExcelError.ExcelErrorNA)
                {
                    return "Calcul en cours...";
                }

                return resultat;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // This catch returns a one-dimensional array, unlike the 2D error arrays used by
                // the other matrix functions.
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Synchronous check of the input matrix: the range is converted outside the GIL, and only
        /// the import and the call hold it.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Vérification des données avant le lancement des calculs sur plusieurs têtes")]
        public static object[,] c_Func_by_matrix([ExcelArgument(Description = "Nom de la fonction")] string function ,
            [ExcelArgument(Description = "Matrice intégrant l'ensemble des valeurs nécessaires au calcul unitaire (pemière ligne : tête 1 etc …)")] object[,] range)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                var matrix = Utils.ToMatrixAcceptableByPython(range);

                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu");
                    dynamic resultat = pyModule.c_Func_by_matrix(function, matrix);
                    return Utils.ToMatrixAcceptableByCSharp(resultat);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[,] { { "#ERROR " + ex.Message } };
            }
        }

        /// <summary>
        /// Each extra argument may be a scalar or a range; single-column ranges are flattened, then
        /// every argument is sent to Python as a positional parameter after the function name.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Applique la fonction pour plusieurs têtes avec des paramètres sous forme de vecteurs ou scalaires")]
        public static object[,] Func_by_range(
            [ExcelArgument(Description = "Nom de la fonction")] string function,
            [ExcelArgument(Description = "paramètres sous forme de vecteurs ou valeur unique  (cf. documentation)")] params object[] args)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                // The function name becomes the first element of the list, so Python receives it
                // as its first positional argument.
                var processedArgs = ProcessFunctionParamsCallArgs(function, args);

                using (Py.GIL())
                {
                    // Must stay inside the GIL block because ToPythonArguments imports ast and
                    // creates Python objects.
                    PyObject[] pyArgs = ToPythonArguments(processedArgs);
                    dynamic pyModule = Py.Import("Actu");
                    // Fetching the attribute and calling Invoke with an array spreads the list
                    // into separate positional arguments; a dynamic call would pass the array as
                    // one value.
                    PyObject pyFunction = ((PyObject)pyModule).GetAttr("Func_by_range");
                    dynamic result = pyFunction.Invoke(pyArgs);
                    return Utils.ToMatrixAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[,] { { "#ERROR " + ex.Message } };
            }
        }

        /// <summary>
        /// Builds the call list with the function name first. Example: function "f" with args {5.0,
        /// a 3x1 range} gives ["f", 5.0, the three column values]; ranges with more than one column
        /// pass unchanged.
        /// </summary>
        private static List<object> ProcessFunctionParamsCallArgs(string function, params object[] args)
        {
            var processedArgs = new List<object> { function };

            foreach (var arg in args)
            {
                // GetLength(1) is the column count, so only ranges exactly one column wide are
                // reduced, to their column 0 values.
                if (arg is object[,] matrix && matrix.GetLength(1) == 1)
                {
                    processedArgs.Add(Utils.GetColumn(matrix, 0));
                }
                else
                {
                    processedArgs.Add(arg);
                }
            }

            return processedArgs;
        }

        /// <summary>
        /// Each argument, the function name included, is written as Python literal text and parsed
        /// back with ast.literal_eval, so its string form must be a valid Python literal. The
        /// caller must hold the GIL.
        /// </summary>
        private static PyObject[] ToPythonArguments(List<object> args)
        {
            dynamic ast = Py.Import("ast");
            return args.Select(arg =>
                (PyObject)ast.literal_eval(Utils.ToStringAcceptableByPython(arg))).ToArray();
        }


        /// <summary>
        /// Forwards the age and the seniority in months to Actu_Functions.lxx_IJ and returns the
        /// value as a double.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne les coefficients de la loi de maintien en IJ")]
        public static object lxx_IJ([ExcelArgument(Description = "Age")] int age_IJ,
            [ExcelArgument(Description = "Ancinenneté en IJ en mois")] int anc_IJ)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lxx_IJ(age_IJ, anc_IJ);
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
        /// Same pattern as lxx_IJ, but the seniority is in years and the Python function is
        /// lxx_INV.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne les coefficients de la loi de maintien en invalidité")]
        public static object lxx_INV([ExcelArgument(Description = "Age")] int age_INV,
                   [ExcelArgument(Description = "Ancienneté en inval en années")] int anc_INV)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();
                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lxx_INV(age_INV, anc_INV);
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
        /// Takes the same age and months arguments as lxx_IJ and calls the Python lxx_IJ_to_INV.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne les coefficients de passage de l'IJ à l'INVAL")]
        public static object lxx_IJ_to_INV([ExcelArgument(Description = "Age")] int age_IJ,
            [ExcelArgument(Description = "Ancinenneté en IJ en mois")] int anc_IJ)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lxx_IJ_to_INV(age_IJ, anc_IJ);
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
        /// Calls the Python lxx_DC_IJ with the age and the seniority in months.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le coefficient de la mortalité d'une tête en IJ")]
        public static object lxx_DC_IJ([ExcelArgument(Description = "Age")] int age_IJ,
            [ExcelArgument(Description = "Ancinenneté en IJ en mois")] int anc_IJ)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lxx_DC_IJ(age_IJ, anc_IJ);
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
        /// Calls the Python lxx_DC_INV with the age and the seniority in years.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le coefficient de la mortalité d'une tête en INVAL")]
        public static object lxx_DC_INV(
            [ExcelArgument(Description = "Age")] int age_INV,
            [ExcelArgument(Description = "Ancienneté en inval en années")] int anc_INV)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lxx_DC_INV(age_INV, anc_INV);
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
        /// annee_nais defaults to 0 when omitted, and 0 is forwarded to Python unchanged.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le coefficient d'une table de mortalité")]
        public static object lx([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
        [ExcelArgument(Description = "Age")] int x,
        [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();


                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.lx(table, x, annee_nais);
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
        /// Unlike the other Actu_Functions wrappers, returns a whole array; the table string is
        /// passed through as given, so codes such as the examples in the description are read by
        /// Python.
        /// </summary>
        [ExcelFunction(Category = CATEGORY,ExplicitRegistration = true, Description = "Affiche la liste des tables et les lx associés.  '0': liste les tables disponibles,  ‘TG05U_20’ : lx de la TG05U avec choc de longévité de 20%, ‘TD8890_-10', ... ")]
        public static object[,] edit_table([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();


                using (Py.GIL())
                {
                    dynamic pyModule = Py.Import("Actu_Functions");
                    dynamic result = pyModule.edit_table(table);
                    // Converted through Utils so Excel can spill the Python table into a range;
                    // failures return a 1x1 error array.
                    return Utils.ToMatrixAcceptableByCSharp(result);
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[,] { { "#ERROR " + ex.Message } };
            }
        }
    }
}
