/*
 * Exposes life-insurance actuarial calculations as Excel worksheet functions, each a thin bridge
 * that hands its arguments to a same-purpose function in the Python module Actu_Functions and
 * returns the number it gives back. Every function follows one sequence: check the licence, take
 * the Python GIL, import the module, call the Python function with the arguments in the order it
 * expects, and convert the result to double while the GIL is still held. Any exception along that
 * path, including one raised by the licence check, is logged through a shared static log4net
 * logger. The cell then gets the text "#ERROR " plus the exception message instead of a number.
 */
using ActuAddin;
using ExcelDna.Integration;
using log4net;
using Python.Runtime;
using System;

namespace Actu.Functions
{
    public class VieFunctions
    {
        /// <summary>
        /// Groups every function of this class under one heading in Excel's function wizard;
        /// changing it moves them all at once.
        /// </summary>
        const string CATEGORY = "ACTU_VIE";
        /// <summary>
        /// One logger shared by all the static functions; log4net names it after this class, so its
        /// output can be filtered by that name.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(VieFunctions));

        /// <summary>
        /// With ExplicitRegistration set, Excel-DNA does not register this method automatically
        /// when the add-in loads, so it only reaches Excel through explicit registration. The
        /// return type is object because a call yields either a double or an error string.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'un capital de 1 euro au décès de la tête d'âge x")]
        public static object Ax_([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                [ExcelArgument(Description = "Age")] double x,
                                [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            // The try encloses the licence check too, so a failed licence reaches the cell as an
            // error string rather than escaping to Excel.
            try
            {
                // Runs before any Python work, so an unlicensed call never takes the GIL or
                // imports the module.
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();
                // Python.NET needs the GIL held for every use of a Python object. The using block
                // releases it on exit, even when the call below throws.
                using (Py.GIL())
                {
                    // Importing on every call is cheap after the first time, because Python caches
                    // imported modules in sys.modules and returns the cached one.
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Arguments go by position, so their order must match the Python signature. An
                    // omitted birth year reaches Python as 0.
                    dynamic resultat = act_lib.g_Ax_interpole(table, x, i, annee_nais);
                    // The conversion must happen inside the using block, while the GIL is held. If
                    // the Python value cannot become a double, the conversion throws and the catch
                    // below handles it.
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                // Logs the full exception, stack trace included, because the cell shows only the
                // message.
                _logger.Error(e);
                // This is plain text, not a real Excel error value, so ISERROR does not detect it.
                // Arithmetic on the cell gives #VALUE! instead.
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// The term age xt is an int while the starting age x is a double. Both pass to Python
        /// unchanged, with the revaluation rate r following i.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'un capital de 1 euro si le décès a lieu entre l'âge x et xt")]
        public static object Ax_n([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                  [ExcelArgument(Description = "Age de départ")] double x,
                                  [ExcelArgument(Description = "Age terme de la garantie")] int xt,
                                  [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                  [ExcelArgument(Description = "Taux de revalorisation")] double r,
                                  [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();
                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // The Python function takes six positional arguments: table, x, xt, i, r,
                    // annee_nais.
                    dynamic resultat = act_lib.g_Ax_temp_interpole(table, x, xt, i, r, annee_nais);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// Two lives, each with its own table. The birth years are doubles here, unlike the int in
        /// Ax_, so Python receives them as floats.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'un capital de 1 euro au premier décès de xy")]
        public static object Axy_([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
                                   [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
                                   [ExcelArgument(Description = "Age de la tête x")] double x,
                                   [ExcelArgument(Description = "Age de la tête y")] double y,
                                   [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                   [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
                                   [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Both tables come first, then both ages, the rate and both birth years, an
                    // order that differs from the C# parameter list only in grouping.
                    dynamic resultat = act_lib.g_Axy_interpole(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// Same inputs as Ax_, but the Python function called has no g_ prefix.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'une rente annuelle de 1 euro sur la tête d'âge x")]
        public static object ax([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                [ExcelArgument(Description = "Age")] double x,
                                [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Arguments in the same order as the Ax_ call: table, age, rate, optional
                    // birth year.
                    dynamic resultat = act_lib.ax_interpole(table, x, i, annee_nais);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// Adds a duration n in whole years and a revaluation rate r to the ax inputs.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'une rente annuelle de 1 euro sur la tête d'âge x de durée n années")]
        public static object axn([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                 [ExcelArgument(Description = "Age")] double x,
                                 [ExcelArgument(Description = "Durée")] int n,
                                 [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                 [ExcelArgument(Description = "Taux de revalorisation")] double r,
                                 [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // n sits between x and i, and r after i, matching the C# parameter order.
                    dynamic resultat = act_lib.axn_interpole(table, x, n, i, r, annee_nais);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// The two-life counterpart of ax, taking the same argument layout as Axy_, with double
        /// birth years.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM correspondant au versement d'une rente annuelle de 1 euro sur la tête au premier dècès xy")]
        public static object axy([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
                                [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
                                [ExcelArgument(Description = "Age de la tête x")] double x,
                                [ExcelArgument(Description = "Age de la tête y")] double y,
                                [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
                                [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Seven positional arguments, identical in order to the Axy_ call but sent to
                    // a different Python function.
                    dynamic resultat = act_lib.axy_interpole(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// Unlike the functions above, the table is the last argument and the birth year is
        /// required. The parameter e is the payment-timing flag, which is why the catch variable
        /// below is named ex: reusing e there would not compile.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM d'une rente temporaire ou viagère avec différé éventuel")]
        public static object ax_flex([ExcelArgument(Description = "Age")] double x,
                                     [ExcelArgument(Description = "Age correspondant à l'âge de début de versement (mettre xb=x ou xb=0 pour tarifer une rente sans différée)")] double xb,
                                     [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
                                     [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                     [ExcelArgument(Description = "Année de naissance")] int annee_nais,
                                     [ExcelArgument(Description = "Taux de revalorisation")] double r,
                                     [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
                                     [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
                                     [ExcelArgument(Description = "Frais de gestion")] double g,
                                     [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();
                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // The call passes all ten values in exactly the C# parameter order, table
                    // last. The values of m and e are forwarded as doubles, whatever they are.
                    dynamic resultat = act_lib.P_RT_interpole(x, xb, xt, i, annee_nais, r, m, e, g, table);
                    return (double)resultat;

                }
            }
            catch (Exception ex)
            {
                // Same logging and error text as the other functions, only through the renamed
                // variable ex.
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// The largest call in the file: seventeen values passed through in declaration order. The
        /// spouse's start and end ages yb and yt are ints while xb and xt are doubles. x_dcd
        /// reaches Python as a bool, and typ_cal defaults to 0.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM d'une rente temporaire ou viagère avec différé éventuel et réversion")]
        public static object ax_y_flex([ExcelArgument(Description = "Age")] double x,
                                       [ExcelArgument(Description = "Age correspondant à l'âge de début de versement (xb=x ou xb=0 pour tarifer une rente sans différée)")] double xb,
                                       [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
                                       [ExcelArgument(Description = "Age du conjoint")] double y,
                                       [ExcelArgument(Description = "Age correspondant à l'âge de début de versement (yb=y ou yb=0 pour tarifer une rente sans différée)")] int yb,
                                       [ExcelArgument(Description = "Age terme de la rente du conjoint(130 si viaigère)")] int yt,
                                       [ExcelArgument(Description = "Taux de reversion")] double tx_reversion,
                                       [ExcelArgument(Description = "Taux d'actualisation")] double i,
                                       [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] int m,
                                       [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
                                       [ExcelArgument(Description = "Frais de gestion")] double g,
                                       [ExcelArgument(Description = Const.REGULATORY_TABLES)] string tablex,
                                       [ExcelArgument(Description = Const.REGULATORY_TABLES)] string tabley,
                                       [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] int ann_nai_x = 0,
                                       [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] int ann_nai_y = 0,
                                       [ExcelArgument(Description = "[Opt] typ_cal=1 : calcul sans réversion i.e. tête x uniquement, typ_cal=2 : pour la partie réversion uniquement i.e. tête y uniquement sinon 0 par défaut ")] int typ_cal = 0,
                                       [ExcelArgument(Description = "[Opt] x décédé True ou 1 sinon 0 ou null par défaut")] bool x_dcd = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Position matters here more than anywhere. Inserting or reordering a
                    // parameter means changing both this call and the C# signature together, since
                    // nothing checks the names.
                    dynamic resultat = act_lib.P_RT_XY_interpole(x, xb, xt, y, yb, yt,tx_reversion, i, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd);
                    return (double)resultat;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// The C# name matches the Python function it calls. The tier bounds x0 to x3 and the
        /// amounts pal_1 to pal_3 come as the last seven arguments.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Tarif ou PM d'une rente éducation avec palier et différé éventuel")]
        public static object P_RE([ExcelArgument(Description = "Age")] double x,
                                  [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
                                  [ExcelArgument(Description = "Taux d'actualisation")] double i,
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
                                  [ExcelArgument(Description = "Palier n° 2")] double pal_2,
                                  [ExcelArgument(Description = "Palier n° 3")] double pal_3)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();
                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Sixteen positional values, with the tier bounds as ints and the tier amounts
                    // as doubles. Python receives them exactly as entered, with no checks on the
                    // ordering of x0 to x3 here.
                    dynamic resultat = act_lib.P_RE(x, xt, i, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3);

                    return (double)resultat;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return "#ERROR " + ex.Message;
            }
        }

        /// <summary>
        /// Age and number of years are ints here, so this function takes whole ages only, unlike
        /// the double ages of the functions above.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne la probabilité qu'une tête d'âge x soit vivante en k")]
        public static object pxk([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                 [ExcelArgument(Description = "Age")] int x,
                                 [ExcelArgument(Description = "Nombre d'années")] int k,
                                 [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Calls a Python function of the same name with table, x, k and the optional
                    // birth year.
                    dynamic resultat = act_lib.pxk(table, x, k, annee_nais);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

        /// <summary>
        /// The only single-age, single-year query. Its int age and optional birth year are passed
        /// straight through.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Retourne le taux de mortalité annuel")]
        public static object qx([ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
                                [ExcelArgument(Description = "Age")] int x,
                                [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                    AddIn.ThrowInvalidLicense();

                using (Py.GIL())
                {
                    dynamic act_lib = Py.Import("Actu_Functions");
                    // Three positional arguments: table, x, annee_nais.
                    dynamic resultat = act_lib.qx(table, x, annee_nais);
                    return (double)resultat;
                }
            }
            catch (Exception e)
            {
                // The last handler follows the same pattern as the rest: full exception to the
                // log, message text to the cell.
                _logger.Error(e);
                return "#ERROR " + e.Message;
            }
        }

    }
}
