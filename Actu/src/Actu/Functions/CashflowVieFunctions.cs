/*
 * Exposes actuarial cash-flow calculations as Excel worksheet functions by forwarding each call to
 * a Python module named Actu_CF through Python.NET. Every public method runs the same sequence. It
 * checks the add-in license, takes the Python global interpreter lock and imports the module. It
 * then calls one Python function with the Excel arguments passed positionally, and converts the
 * returned Python object into an object array that Excel-DNA can return to the sheet. Any
 * exception along the way is logged and replaced by a one-element array holding "#ERROR " plus the
 * message. The methods share no state beyond the static logger.
 */
using ExcelDna.Integration;
using System;
using Python.Runtime;
using log4net;
using ActuAddin;

namespace Actu.Functions
{
    /// <summary>
    /// Holds only static functions and carries no instance state, so nothing needs constructing
    /// before Excel calls them.
    /// </summary>
    public class CashflowVieFunctions
    {
        /// <summary>
        /// Shared by all nine functions; each one writes the full exception here, while the sheet
        /// only receives the message text.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(CashflowVieFunctions));
        /// <summary>
        /// Groups all nine functions under one category in Excel's function wizard, so changing
        /// this value moves them all together.
        /// </summary>
        private const string CATEGORY = "ACTU_VIE_CASH_FLOW";

        /// <summary>
        /// ExplicitRegistration = true stops Excel-DNA from registering this function automatically
        /// at load, so it appears in Excel only after an explicit registration call. CF_ax forwards
        /// table, x, i, annee_nais, per_cf and check, in that order, to CF_ax_interpole. When only
        /// the three required arguments are given, the Python side receives 0, 12 and False in the
        /// last three positions.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'une rente annuelle de 1 euro à terme échu sur la tête d'âge x")]
        public static object[] CF_ax(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age")] double x,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            // The try block covers the license check as well as the Python call, so anything
            // raised during validation goes through the same logged "#ERROR" path as a calculation
            // failure.
            try
            {
                // The license is checked on every call and before any Python work, so a failed
                // validation is handled before the module is touched.
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                // Python.NET needs the GIL for any use of Python objects. The using block releases
                // it on exit, including after the return below. The conversion of the result
                // therefore still runs under the lock, which it must, because result is a Python
                // object until Utils has converted it.
                using (Py.GIL())
                {
                    // Python caches imported modules in sys.modules, so after the first call this
                    // is a lookup rather than a reload. If the module is not on the embedded
                    // interpreter's path, the import raises and the catch below reports it.
                    dynamic cashflow = Py.Import("Actu_CF");
                    // Arguments are positional, so their order here must match the Python
                    // function's parameter order. Renaming C# parameters is harmless, but
                    // reordering this call is not. Because the call is dynamic, a wrong Python
                    // function name only shows up at call time.
                    dynamic result = cashflow.CF_ax_interpole(table, x, i, annee_nais, per_cf, check);
                    // Turns the Python return value into an object array; the shape and element
                    // types of that array are decided inside Utils, not here.
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Returns a single text element instead of letting the exception escape, so the
                // message appears in the first cell of the result. Callers that need to tell
                // failures from numbers must test for the "#ERROR " prefix.
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Same sequence as CF_ax, with the guarantee length n and the revaluation rate r added.
        /// The Python function receives (table, x, n, i, r, annee_nais, per_cf, check), so n and r
        /// sit between x and annee_nais.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'une rente annuelle terme à échoir de 1 euro de l'âge x à l'âge x+n")]
        public static object[] CF_axn(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age")] double x,
            [ExcelArgument(Description = "n: durée de la garantie")] int n,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // x stays a double while n is an int, so a non-integer starting age reaches
                    // Python unchanged but the duration is always whole.
                    dynamic result = cashflow.CF_axn_interpole(table, x, n, i, r, annee_nais, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Two-life version in which each head has its own table and optional birth year. Both
        /// birth years are doubles here, unlike the int birth year of the single-life functions,
        /// and they reach Python as floats.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'une rente annuelle de 1 euro sur la tête au premier dècès xy")]
        public static object[] CF_axy(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
            [ExcelArgument(Description = "Age de la tête x")] double x,
            [ExcelArgument(Description = "Age de la tête y")] double y,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
            [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // The call groups both tables first, then both ages, then i, then both birth
                    // years. Swapping the x and y order inside any pair would pair a table with
                    // the other head's age without raising anything.
                    dynamic result = cashflow.CF_axy_interpole(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Pays a capital on death rather than an annuity. The Excel name CF_Ax_ maps to the Python
        /// function CF_g_Ax_interpole, so the Python module has to be searched by that name, not
        /// the Excel one. The arguments keep the same order as CF_ax.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'un capital de 1 euro au décès de la tête d'âge x")]
        public static object[] CF_Ax_(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age")] double x,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    dynamic result = cashflow.CF_g_Ax_interpole(table, x, i, annee_nais, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Term version of CF_Ax_, with a different second bound than CF_axn. Here xt is an end
        /// age, not a duration, so cover from age 40 for 20 years is called with x = 40 and xt =
        /// 60. The Python call receives (table, x, xt, i, r, annee_nais, per_cf, check).
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'un capital de 1 euro si le décès a lieu entre l'âge x et xt")]
        public static object[] CF_Ax_n(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age de départ")] double x,
            [ExcelArgument(Description = "Age terme de la garantie")] int xt,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "[Opt] Année de naissance")] int annee_nais = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    dynamic result = cashflow.CF_g_Ax_n_interpole(table, x, xt, i, r, annee_nais, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Joint-life capital counterpart of CF_axy, with the same parameter list and the same
        /// argument order, forwarded to CF_g_Axy_interpole.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables correspondant au versement d'un capital de 1 euro au premier décès de xy")]
        public static object[] CF_Axy_(
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_x,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table_y,
            [ExcelArgument(Description = "Age de la tête x")] double x,
            [ExcelArgument(Description = "Age de la tête y")] double y,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "[Opt] Année de naissance de la tête x")] double annee_nais_x = 0,
            [ExcelArgument(Description = "[Opt] Année de naissance de la tête y")] double annee_nais_y = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    dynamic result = cashflow.CF_g_Axy_interpole(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Unlike the functions above, the table comes after the rate, frequency and fee
        /// parameters, and the birth year is required. The Python function has the same name as the
        /// Excel one, with no _interpole suffix. For someone aged 50 whose pension starts at 65 for
        /// life, the descriptions give x = 50, xb = 65, xt = 130. Setting xb = x or xb = 0 means no
        /// deferral.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables d'une rente temporaire ou viagère avec différé éventuel")]
        public static object[] CF_ax_flex(
            [ExcelArgument(Description = "Age")] double x,
            [ExcelArgument(Description = "Age correspondant à l'âge de début de versement (xb=x ou xb=0 pour tarifer une rente sans différée)")] double xb,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
            [ExcelArgument(Description = "Taux d'actualisation")] double i,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // m and e are doubles here and reach Python as floats. As in every function of
                    // this class, per_cf and check are the last two arguments.
                    dynamic result = cashflow.CF_ax_flex(x, xb, xt, i, annee_nais, r, m, e, g, table, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Reversionary pension on x, with the share tx_reversion going to y. At nineteen
        /// positional arguments, this is the largest call in the class. According to its
        /// description, typ_cal selects x only (1), the reversion only (2) or both (0), and x_dcd
        /// marks x as already dead. Both are passed through unchanged.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables d'une rente temporaire ou viagère avec différé éventuel et réversion")]
        public static object[] CF_ax_y_flex(
            [ExcelArgument(Description = "Age")] double x,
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
            [ExcelArgument(Description = "[Opt] typ_cal=1 : calcul sans réversion i.e. tête x uniquement, typ_cal=2 : pour la partie réversion uniquement i.e. tête y uniquement sinon 0 ")] int typ_cal = 0,
            [ExcelArgument(Description = "[Opt] x décédé True ou 1 sinon 0 ou null")] bool x_dcd = false,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // Here yb and yt are ints while xb and xt are doubles, and m is an int
                    // although it is a double in CF_ax_flex. Each value reaches Python with the
                    // type declared in C#.
                    dynamic result = cashflow.CF_P_RT_XY_interpole(x, xb, xt, y, yb, yt, tx_reversion, i, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Education annuity with up to three amount tiers: pal_1 to pal_3 apply between the age
        /// bounds x0, x1, x2 and x3, each upper bound being exclusive. A first tier covering ages 0
        /// to 5 is therefore entered as x0 = 0, x1 = 6, and the descriptions fill an unused tier
        /// with the previous bound plus one. None of these orderings is checked here; the values go
        /// straight to the Python function CF_P_RE.
        /// </summary>
        [ExcelFunction(
            Category = CATEGORY,
            ExplicitRegistration = true,
            Description = "Cashflow probables d'une rente éducation avec ou sans palier avec différé éventuel")]
        public static object[] CF_P_RE(
            [ExcelArgument(Description = "Age")] double x,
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
            [ExcelArgument(Description = "Palier n° 1")] double pal_1,
            [ExcelArgument(Description = "Palier n° 2")] double pal_2,
            [ExcelArgument(Description = "Palier n° 3")] double pal_3,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)
        {
            try
            {
                if (!AddIn.ValidateLicense())
                {
                    AddIn.ThrowInvalidLicense();
                }
                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");
                    // Eighteen positional arguments, in exactly the order of the Excel parameters:
                    // the four tier bounds come before the three tier amounts, and per_cf and
                    // check come last.
                    dynamic result = cashflow.CF_P_RE(x, xt, i, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, per_cf, check);
                    return Utils.ToVectorAcceptableByCSharp(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Same error convention as the other functions: the log keeps the exception and
                // the sheet gets its message.
                return new object[] { "#ERROR " + ex.Message };
            }
        }
    }
}
