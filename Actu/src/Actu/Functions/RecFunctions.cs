/*
 * Six Excel worksheet functions that return a tariff or reserve (PM) for a death benefit during
 * invalidity (INVAL) or incapacity (IJ): a capital of 1, an annuity, or a banded education
 * annuity. Every function follows the same path. It checks the license, takes the Python global
 * interpreter lock, imports the Actu_Functions module, calls the matching *_interpole function
 * with its arguments in signature order, and casts the result to double. Any exception along that
 * path is logged and returned to the cell as "#ERROR " text, so no exception ever reaches Excel.
 * The only shared state is the category constant and the static logger.
 */
using System;
using ExcelDna.Integration;
using Python.Runtime;
using ActuAddin;



namespace Actu.Functions
{
    /**
     * <summary>Contient les fonctions Excel <c>P_DC_INV</c>, <c>P_RT_DC_INV</c> de l'Add-in</summary>
     */
    public class RecFunctions
    {
        /// <summary>
        /// Category name under which each function here is grouped in the Excel function wizard.
        /// </summary>
        private const string CATEGORY = "ACTU_REC";
        /// <summary>
        /// One logger for the whole class; it only receives the exceptions caught by the functions
        /// below.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(RecFunctions));


        /// <summary>
        /// Returns object rather than double so the cell can get either the computed number or the
        /// error text built in the catch. ExplicitRegistration means Excel-DNA does not register
        /// this method by itself; it appears in Excel only once the add-in registers it. Entry age
        /// and seniority are both in years here.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM relatif au versement d'un capital de 1 euro en cas de DC en invalidité"
        )]
        public static object P_DC_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en années")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "[Opt] Taux de surmortalité")] double tx_surmortalite = 0

        )
        {


            // The license check sits inside the try too, so a failure there ends in the same catch
            // as a Python failure.
            try
            {
                // Runs on every call, before any Python work starts.
                if (!AddIn.ValidateLicense())
                {
                    // An exception raised here is caught below, so an unlicensed call shows in the
                    // cell as "#ERROR " followed by the exception message.
                    AddIn.ThrowInvalidLicense();
                }
                // Py.GIL() acquires the Python global interpreter lock. The using block releases
                // it when the block exits, including when the return or an exception leaves it.
                // Python objects must only be used while the lock is held.
                using (Py.GIL())
                {
                    // Imported on each call. Python caches loaded modules, so after the first call
                    // this returns the already loaded module rather than running it again.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Arguments are passed by position, so their order must match the Python
                    // function's parameters. The dynamic result is converted to double, and a
                    // result that cannot be converted throws into the catch.
                    return (double)(actuFunctions.P_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, tx_surmortalite));
                }
            }
            catch (Exception e)
            {
                // The exception object goes to the log, while the cell only receives its message.
                _logger.Error(e);
                // Returns text, not an Excel error value, so dependent formulas see a string;
                // arithmetic on such a cell yields #VALUE! in Excel.
                return "#ERROR " + e.Message;
            }

        }


        /// <summary>
        /// Annuity variant for death in invalidity. It adds the beneficiary's ages, the life
        /// discount rate, birth year, payment options, mortality table, annuity amount and an
        /// optional maximum guarantee duration to the invalidity inputs. dur_max_gar and dur_max
        /// are forwarded as given, and how they combine is left to the Python function.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM relatif au versement d'une rente annuelle de 1 euro en cas de DC en invalidité"
        )]




        public static object P_RT_DC_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] int x,
            [ExcelArgument(Description = "Age d'entrée de la rente")] int xb,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] int xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,

            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Montant de la rente")] double rente,
            [ExcelArgument(Description = "[Opt] 1: Garantie avec une durée maximale  sinon 0 ou vide")] bool dur_max_gar = false,
            [ExcelArgument(Description = "[Opt] Durée max de la garantie en années")] int dur_max = 0
        )
        {
            // Same guard as the capital function: any exception from the license check, import,
            // call or conversion ends in the catch.
            try
            {
                // When the license check throws, Python is never entered for this call.
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }

                // The lock is held through the whole Python computation, so any other thread
                // needing Python waits until this block exits.
                using (Py.GIL())
                {
                    // Seventeen arguments follow in signature order, with table as a string and
                    // dur_max_gar as a bool. Inserting a parameter in the signature without the
                    // same change on the Python side shifts every later argument.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Appel python ici
                    return (double)(actuFunctions.P_RT_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard,
                    x, xb, xt, i_vie, annee_nais,
                    r,
                    m, e, g, table, rente, dur_max_gar, dur_max
                    ));
                }
            }
            catch (Exception ex)
            {
                // Logged before returning, because the cell keeps only the message and loses the
                // stack trace.
                _logger.Error(ex);
                // Same text format as the other functions, so one spreadsheet test for the "#ERROR
                // " prefix detects a failure from any of them.
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Education annuity for death in invalidity, paid by age bands with the amounts pal_1,
        /// pal_2 and pal_3. Per the argument descriptions, each band's upper age is exclusive: a
        /// first band covering ages 0 to 5 inclusive starts at 0 and ends at 6, and a missing
        /// second band ends one year after the first. Unlike P_RT_DC_INV, this function has no
        /// annuity entry age, amount or maximum duration, and the beneficiary ages are doubles.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM d'une rente éducation avec  palier et différé éventuel"
        )]




        public static object P_RE_DC_INV(


            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] double x,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,

            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age minimum du palier n°1 (exemple: si le 1er palier de la rente éducation est de 0 à 5 inclus : x0=0 et x1=6)")] int x0,
            [ExcelArgument(Description = "Age maximum du palier n°1 (exemple: si l'âge maximum est de 5 ans inclus, mettre 6 ans) (x1>x0)")] int x1,
            [ExcelArgument(Description = "Age maximum du palier n°2 (x2>x1) (à défaut de palier 2 mettre x2=x1+1)")] int x2,
            [ExcelArgument(Description = "Age maximum du palier n°3 (x3>x2) (à défaut de palier 3 mettre x3=x2+1)")] int x3,

            [ExcelArgument(Description = "montant de la rente annuelle du palier n° 1")] double pal_1,
             [ExcelArgument(Description = "montant de la rente annuelle du palier n° 2")] double pal_2,
              [ExcelArgument(Description = "montant de la rente annuelle du palier n° 3")] double pal_3
        )
        {
            // Same try/catch pattern, so the cell never receives an unhandled exception.
            try
            {
                // License checked before taking the interpreter lock.
                if (!AddIn.ValidateLicense())
                {
                    // An exception raised here is reported by the catch below, not by Excel.
                    AddIn.ThrowInvalidLicense();
                }
                // The lock covers both the import and the call, and is released even if the call
                // throws.
                using (Py.GIL())
                {
                    // Twenty arguments are passed. The four band bounds and the three band amounts
                    // go last, matching the signature, and the double-typed beneficiary ages
                    // arrive in Python as floats.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Appel python ici
                    return (double)(actuFunctions.P_RE_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard,
                    x, xt, i_vie, annee_nais,
                    r,
                    m, e, g, table,
                    x0, x1, x2, x3, pal_1, pal_2, pal_3

                    ));
                }
            }
            catch (Exception ex)
            {
                // Logs the exception with the same logger as every other function in this class.
                _logger.Error(ex);
                // Returns the message as text in the cell.
                return "#ERROR " + ex.Message;
            }
        }


        /// <summary>
        /// Capital for a death starting from incapacity, where the death may occur while still in
        /// IJ or after passing into invalidity. Seniority anc_IJ is in months, unlike the years
        /// used for invalidity. Per its description, etat_DC restricts the case: 1 counts death in
        /// IJ only, 2 counts death in INVAL only, and 0 counts both.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM relatif au versement d'un capital de 1 euro en cas de DC en incapacité (état initial IJ mais le DC peut avoir lieu en IJ ou en invalidité)"
        )]
        public static object P_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ (doit être inférieur ou égal à 65 ans)")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Taux de surmortalité")] double tx_surmortalite,
            [ExcelArgument(Description = "[Opt] 1 si DC en IJ; 2 si DC en INVAL sinon vide ou 0 si DC en IJ ou en INVAL")] int etat_DC = 0)
        {

            // Same guard pattern as the invalidity functions.
            try
            {
                // Checked before any Python work.
                if (!AddIn.ValidateLicense())
                {
                    // An exception raised here is reported by the catch below.
                    AddIn.ThrowInvalidLicense();
                }
                // Interpreter lock held for the import and the call.
                using (Py.GIL())
                {
                    // Cached after the first import.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Nine arguments, with etat_DC last. A C# caller that omits it sends its
                    // default of 0, the "both states" case.
                    return (double)(actuFunctions.P_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, r,
                    tx_surmortalite, etat_DC));
                }
            }
            catch (Exception e)
            {
                // Logs the full exception object.
                _logger.Error(e);
                // Error text instead of a number.
                return "#ERROR " + e.Message;
            }
        }


        /// <summary>
        /// Annuity variant starting from incapacity. It combines the three IJ and INVAL limits of
        /// P_DC_IJ with the annuity inputs of P_RT_DC_INV, and adds etat_DC before the two
        /// maximum-duration options.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM relatif au versement d'une rente annuelle de 1 euro en cas de DC en invalidité"
        )]
        public static object P_RT_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ (doit être inférieur ou égal à 65 ans)")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] int x,
            [ExcelArgument(Description = "Age d'entrée de la rente")] int xb,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] int xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,

            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Montant de la rente")] double rente,
            [ExcelArgument(Description = "[Opt] 1 si DC en IJ; 2 si DC en INVAL sinon vide si DC en IJ ou en INVAL")] int etat_DC = 0,
            [ExcelArgument(Description = "[Opt] 1: Garantie avec une durée maximale  sinon 0 ou vide")] bool dur_max_gar = false,
            [ExcelArgument(Description = "[Opt] Durée max de la garantie en années")] int dur_max = 0
        )
        {

            // Any exception inside ends in the catch below.
            try
            {
                // License checked on every call.
                if (!AddIn.ValidateLicense())
                {
                    // An exception raised here becomes "#ERROR " text.
                    AddIn.ThrowInvalidLicense();
                }

                // Lock released when the block exits, whether by return or by exception.
                using (Py.GIL())
                {
                    // Returns the cached module after the first call.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Twenty arguments. etat_DC sits between rente and dur_max_gar, so the three
                    // optional parameters must keep this relative order on both sides of the call.
                    return (double)(actuFunctions.P_RT_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV,
                    i_iard,
                    x, xb, xt, i_vie, annee_nais,
                    r,
                    m, e, g, table, rente, etat_DC,
                    dur_max_gar, dur_max
                    ));
                }
            }
            catch (Exception ex)
            {
                // Logged before the message is returned.
                _logger.Error(ex);
                // Error text instead of a number.
                return "#ERROR " + ex.Message;
            }

        }

        /// <summary>
        /// Education annuity starting from incapacity. It uses the band inputs of P_RE_DC_INV
        /// together with the IJ entry age, the seniority in months and the three limits. etat_DC is
        /// its only optional argument.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Tarif ou PM d'une rente éducation avec palier et différé éventuel"
        )]

        public static object P_RE_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ (doit être inférieur ou égal à 65 ans)")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL (doit être inférieur ou égal à 65 ans)")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] double x,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,

            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age minimum du palier n°1 (exemple: si le 1er palier de la rente éducation est de 0 à 5 inclus : x0=0 et x1=6)")] int x0,
            [ExcelArgument(Description = "Age maximum du palier n°1 (exemple: si l'âge maximum est de 5 ans inclus, mettre 6 ans) (x1>x0)")] int x1,
            [ExcelArgument(Description = "Age maximum du palier n°2 (x2>x1) (à défaut de palier 2 mettre x2=x1+1)")] int x2,
            [ExcelArgument(Description = "Age maximum du palier n°3 (x3>x2) (à défaut de palier 3 mettre x3=x2+1)")] int x3,

            [ExcelArgument(Description = "montant de la rente annuelle du palier du palier n°1")] double pal_1,
             [ExcelArgument(Description = "montant de la rente annuelle du palier du palier n°2")] double pal_2,
             [ExcelArgument(Description = "montant de la rente annuelle du palier du palier n°3")] double pal_3,

            [ExcelArgument(Description = "[Opt] 1 si DC en IJ; 2 si DC en INVAL sinon vide ou 0 si DC en IJ ou en INVAL")] int etat_DC = 0
        )
        {
            // Same guard pattern as the other five functions.
            try
            {
                // Checked before the interpreter lock is taken.
                if (!AddIn.ValidateLicense())
                {
                    // An exception raised here is reported by the catch below.
                    AddIn.ThrowInvalidLicense();
                }


                // Lock held for the import and the full computation.
                using (Py.GIL())
                {
                    // Twenty-three arguments, the longest call here. The band bounds and amounts
                    // come before etat_DC, which must stay last to match its position as the only
                    // optional parameter.
                    dynamic actuFunctions = Py.Import("Actu_Functions");
                    // Appel python ici
                    return (double)(
                    actuFunctions.P_RE_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard,
                    x, xt, i_vie, annee_nais,
                    r,
                    m, e, g, table,
                    x0, x1, x2, x3, pal_1, pal_2, pal_3,
                    etat_DC
                    ));
                }
            }
            catch (Exception ex)
            {
                // Logs the exception.
                _logger.Error(ex);
                // Error text in the cell instead of a number.
                return "#ERROR " + ex.Message;
            }

        }

    }

}
