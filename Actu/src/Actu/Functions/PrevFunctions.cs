/*
 * Exposes four Excel worksheet functions that compute a tariff or reserve for a unit benefit in
 * disability insurance by handing the work to a Python module. Each function runs the same
 * sequence. It checks the license through AddIn, takes the Python global interpreter lock, imports
 * "Actu_Functions" and calls one of its functions with the worksheet arguments unchanged, then
 * casts the result to double. Any exception on that path is logged and returned as a string
 * beginning with "#ERROR ", so the cell shows the message.
 */
using System;

namespace Actu.Functions
{
    public class PrevFunctions
    {
        /// <summary>
        /// Shared by all four functions and written to only from their catch blocks.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(PrevFunctions));

        /// <summary>
        /// Excel groups these functions under this category name; it is a const because attribute
        /// arguments must be compile-time constants.
        /// </summary>
        private const string CATEGORY = "ACTU_PREV";

        /// <summary>
        /// P_IJ
        /// </summary>
        [ExcelDna.Integration.ExcelFunction(Category = CATEGORY, ExplicitRegistration = true,
            Description = "Tarif ou PM correspondant au maintien en IJ et pour un versement mensuel de 1 euro")]
        public static object P_IJ(
            [ExcelDna.Integration.ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Age limite en IJ (doit être inférieur ou égal à 65 ans)")] int age_limite_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelDna.Integration.ExcelArgument(Description = "Frais de gestion")] double g)
        {
            try
            {
                // On a failed check, whatever ThrowInvalidLicense throws is caught by the handler
                // below and reported as an "#ERROR " string, like any other failure.
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                // The interpreter lock must be held for every Python operation on this thread,
                // including the import and the call. Leaving the using block releases it even when
                // the call throws.
                using (Python.Runtime.Py.GIL())
                {
                    // Python caches imported modules, so repeated worksheet recalculations reuse
                    // the loaded module rather than reloading it.
                    dynamic py = Python.Runtime.Py.Import("Actu_Functions");
                    // The limits stated in the argument descriptions (36 months, 65 years) are not
                    // checked here; any validation happens in Python. The cast converts the Python
                    // result to a CLR double, and if it fails the exception reaches the handler
                    // below.
                    return (double)py.P_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, i , r, g);
                }
            }
            catch (Exception ex)
            {
                PrevFunctions._logger.Error(ex);
                // The return type is object so one function can yield either a number or text. For
                // example, an exception with message "x" displays "#ERROR x" in the cell instead
                // of an Excel error value.
                return "#ERROR " + ex.Message;
            }

        }

        /// <summary>
        /// P_INV
        /// </summary>
        [ExcelDna.Integration.ExcelFunction(Category = CATEGORY, ExplicitRegistration = true,
            Description = "Tarif ou PM correspondant au maintien en invalidité pour un versement annuel de 1 euro")]
        public static object P_INV(
            [ExcelDna.Integration.ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté en INVAL en années")] double anc_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] double age_limite_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelDna.Integration.ExcelArgument(Description = "Frais de gestion")] double g)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Python.Runtime.Py.GIL())
                {
                    dynamic py = Python.Runtime.Py.Import("Actu_Functions");
                    // Unlike P_IJ, the age limit is a double here, so a fractional value such as
                    // 64.5 reaches Python unchanged.
                    return (double)py.P_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, g);
                }
            }
            catch (Exception ex)
            {
                PrevFunctions._logger.Error(ex);
                // This uses the same logging and "#ERROR " string convention as P_IJ, so callers
                // can tell failures from numeric results by type.
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// P_INV_CRET_EA
        /// </summary>
        [ExcelDna.Integration.ExcelFunction(Category = CATEGORY, ExplicitRegistration = true,
            Description = "Tarif ou PM correspondant au versement annuel de 1 euro à la retraite d'un invalide")]
        public static object P_INV_CRET_EA(
            [ExcelDna.Integration.ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelDna.Integration.ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelDna.Integration.ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelDna.Integration.ExcelArgument(Description = ActuAddin.Const.REGULATORY_TABLES)] string table,
            [ExcelDna.Integration.ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelDna.Integration.ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Python.Runtime.Py.GIL())
                {
                    dynamic py = Python.Runtime.Py.Import("Actu_Functions");
                    // This calls a Python function with the same name, not an _interpole variant.
                    // The arguments keep the Excel order, with r before both discount rates, and
                    // table is passed as the raw string.
                    return (double)py.P_INV_CRET_EA(age_INV, anc_INV, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e);
                }
            }
            catch (Exception ex)
            {
                PrevFunctions._logger.Error(ex);
                // A bad table name or an unsupported periodicity m reaches this handler only if
                // the Python side raises an exception.
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// P_REA
        /// </summary>
        [ExcelDna.Integration.ExcelFunction(Category = CATEGORY, ExplicitRegistration = true,
            Description = "Tarif ou PM correspondant à la rente en attente d'invalidité")]
        public static object P_REA(
            [ExcelDna.Integration.ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelDna.Integration.ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelDna.Integration.ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelDna.Integration.ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelDna.Integration.ExcelArgument(Description = "[Opt] 0: méthode par défaut, avec moyenne des probabilités de passage en invalidité, 1: sans moyenne")]bool typ_cal = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Python.Runtime.Py.GIL())
                {
                    dynamic py = Python.Runtime.Py.Import("Actu_Functions");
                    // When the worksheet omits typ_cal it is false, which the description maps to
                    // 0, the default method that averages the probabilities of moving into
                    // invalidity. It is passed to Python as a bool.
                    return (double)py.P_REA_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_INV, i, r, g, typ_cal);
                }
            }
            catch (Exception ex)
            {
                PrevFunctions._logger.Error(ex);
                // This handler covers the license, import, call and cast steps alike.
                return "#ERROR " + ex.Message;
            }
        }
    }
}
