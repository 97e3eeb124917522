/*
 * Exposes four Excel worksheet functions that compute probable cash flows for incapacity,
 * disability and deferred annuity cases by passing their arguments to functions of a Python module
 * named Actu_CF. Each function runs the same sequence: check the licence, take the Python global
 * interpreter lock, import the module, call the matching *_interpole function, and convert its
 * result into an object array for the sheet. Any exception is logged and returned as a one-element
 * array holding an "#ERROR " text. This covers a failed licence check as well as failures on the
 * Python side.
 */
using ExcelDna.Integration;
using log4net;
using System;
using ActuAddin;
using Python.Runtime;

namespace Actu.Functions
{
    /// <summary>
    /// Every member is static, which is how Excel-DNA binds worksheet functions without creating an
    /// instance.
    /// </summary>
    public class CashflowPrevFunctions
    {
        /// <summary>
        /// The four functions share this category, so Excel's function wizard lists them under one
        /// heading.
        /// </summary>
        private const string CATEGORY = "ACTU_PREV_CASH_FLOW";
        /// <summary>
        /// The logger is keyed on this class, so entries from these functions appear under its
        /// name and follow its configuration.
        /// </summary>
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(CashflowPrevFunctions));

        /// <summary>
        /// With ExplicitRegistration set, Excel-DNA's automatic scan skips this method, so it
        /// reaches Excel only through explicit registration. Monthly seniority and an int limit
        /// distinguish it from CF_P_INV.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "CashFlow probables correspondant au maintien en IJ et pour un versement mensuel de 1 euro")]
        public static object[] CF_P_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ")] int age_limite_IJ,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            // The try also wraps the licence check, so a licence failure comes back through the
            // same error path as a calculation failure.
            try
            {
                // If ThrowInvalidLicense raises, the catch below turns the exception into an
                // "#ERROR" text instead of letting it reach Excel.
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                // Python.NET requires the GIL to be held for any Python access. The using block
                // releases it only after the result has been converted, because conversion still
                // reads Python objects.
                using (Py.GIL())
                {
                    // This import runs on every call, but Python caches loaded modules, so later
                    // calls do not reload the source.
                    dynamic cashflow = Py.Import("Actu_CF");
                    // The call is dynamic and positional, so the argument order must match the
                    // Python function's parameters exactly. A mismatch surfaces only at run time,
                    // as an exception caught below.
                    dynamic result = cashflow.CF_P_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, i, r, g, per_cf, check);
                    // The conversion must stay inside the lock because result is still a live
                    // Python object at this point.
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception e)
            {
                // The whole exception is logged, including its stack trace, while the cell gets
                // only the message.
                _logger.Error(e);
                // This is text inside an array, not an Excel error value. A formula tested with
                // ISERROR on this cell returns FALSE.
                return new object[] { "#ERROR " + e.Message };
            }
        }

        /// <summary>
        /// Follows the same flow as CF_P_IJ, but seniority is in years, the age limit is a double,
        /// and there is no seniority limit.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables correspondant au maintien en invalidité pour un versement annuel de 1 euro")]
        public static object[] CF_P_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en années")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL")] double age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // The Python function takes one argument fewer than CF_P_IJ_interpole because
                    // no seniority limit is passed.
                    dynamic result = cashflow.CF_P_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, g, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new object[] { "#ERROR " + e.Message };
            }
        }

        /// <summary>
        /// typ_cal = false selects averaging of the transition-to-disability probabilities, and
        /// true skips the averaging.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables correspondant à la rente en attente d'invalidité")]
        public static object[] CF_P_REA(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = "[Opt] 0: méthode par défaut, avec moyenne des probabilités de passage en invalidité, 1: sans moyenne")] bool typ_cal = false,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // typ_cal goes between g and per_cf, matching its position in the C#
                    // signature.
                    dynamic result = cashflow.CF_P_REA_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_INV, i, r, g, typ_cal, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new object[] { "#ERROR " + e.Message };
            }
        }

        /// <summary>
        /// This is the only function that needs a regulatory table name, a birth year and two
        /// discount rates. Here r comes before the rates, while the other functions put i first.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables correspondant au versement annuel de 1 euro d'un complément retraite en attente d'un invalide")]
        public static object[] CF_P_INV_CRET_EA(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // r precedes i_iard and i_vie here, so the argument order differs from the
                    // other three calls.
                    dynamic result = cashflow.CF_P_INV_CRET_EA_interpole(age_INV, anc_INV, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                // The catch variable is named ex because C# forbids reusing e, which is already
                // the payment-timing parameter.
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }
    }
}
