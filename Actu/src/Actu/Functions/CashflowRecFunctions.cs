/*
 * Exposes Excel worksheet functions that compute probable cash flows for death benefits paid while
 * someone is in invalidity or temporary incapacity: a lump sum, a temporary annuity, or a tiered
 * education annuity. Each function first checks the add-in licence. It then takes the Python
 * global interpreter lock, imports the Python module Actu_CF, and forwards its arguments
 * positionally to the matching *_interpole Python function. The Python result is converted into an
 * object[] that Excel can spill. Any exception, licence failures included, is logged through the
 * shared static logger and returned as a single-cell "#ERROR " text, so Excel never sees a thrown
 * exception.
 */
using System;
using ExcelDna.Integration;
using Python.Runtime;

namespace Actu.Functions
{
    /// <summary>
    /// Stateless holder of static Excel entry points; the only shared state is the static logger
    /// used by every catch block.
    /// </summary>
    public class CashflowRecFunctions
    {
        /// <summary>
        /// Groups every function in this class under one category name in Excel's function wizard;
        /// all six attributes reference it.
        /// </summary>
        private const string CATEGORY = "ACTU_REC_CASH_FLOW";
        
        
        /// <summary>
        /// Values a 1-euro capital paid on death while in invalidity, starting from an entry age
        /// and years already spent in that state. tx_surmortalite defaults to 0, per_cf defaults to
        /// 12 (monthly buckets) and check defaults to false (raw flows); check=true asks for
        /// reserve-minus-discounted-flows output.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables correspondant au versement d'un capital de 1 euro en cas de DC en invalidité")]
        
        public static object[] CF_P_DC_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en années")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV, 
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i,
            [ExcelArgument(Description = "Taux de revalorisation")] double r, 
            [ExcelArgument(Description = "[Opt] Taux de surmortalité")] double tx_surmortalite = 0, 
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)


        {
            // Everything from the licence check to the conversion sits in this try, so a Python
            // error, an import failure or a licence exception all end in the same "#ERROR" vector.
            try
            {
                // Runs before the interpreter lock is taken, so an unlicensed call never touches
                // Python.
                if (AddIn.ValidateLicense() == false)
                {
                    // Any exception raised here is caught below and turned into the "#ERROR" cell
                    // text.
                    AddIn.ThrowInvalidLicense();
                }

                // Python.NET requires the GIL to be held while Python objects are touched; the
                // using block releases it on every exit path, including the return and an
                // exception.
                using (Py.GIL())
                {
                    // Python caches imported modules in sys.modules, so repeated worksheet
                    // recalculations import Actu_CF once and then reuse it.
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Arguments are positional, so their order must match the Python function's
                    // parameters exactly; reordering the C# parameters without also reordering
                    // this call would silently shift values between them.
                    dynamic cash_flow_probable = cashflow.CF_P_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, tx_surmortalite, per_cf, check);
                    
                    // The conversion runs inside the using block because cash_flow_probable is
                    // still a Python object and must be read while the GIL is held.
                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);
                }
        }

            catch (Exception ex)
            {
                // The full exception goes to the log, while the cell only gets the message.
                _logger.Error(ex);
                // A one-element vector keeps the return type unchanged; for example, a Python
                // error whose message is "bad age" shows as "#ERROR bad age" in the first cell.
                return new object[] { "#ERROR " + ex.Message };
            }
        }

        /// <summary>
        /// Values an annuity paid on death while in invalidity, combining the invalidity state
        /// (iard rate i_iard) with the beneficiary's life annuity (life rate i_vie, mortality
        /// table, birth year). m and e are declared double even though their descriptions list
        /// integer-like values, and they reach Python unchanged.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables correspondant au versement d'une rente annuelle de 1 euro en cas de DC en invalidité")]
        public static object[] CF_P_RT_DC_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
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
            [ExcelArgument(Description = ActuAddin.Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Montant de la rente")] double rente,            
            [ExcelArgument(Description = "[Opt] Garantie avec durée maximale")] bool dur_max_gar = false,            
            [ExcelArgument(Description = "[Opt] Durée max de la garantie en années")] int dur_max = 0,     
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)


        {
            try
            {

                // Same licence gate as the other functions; it must stay ahead of the GIL block.
                if (AddIn.ValidateLicense()==false )
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Nineteen positional arguments in the same order as the C# parameters. When
                    // dur_max_gar is false, dur_max keeps its default of 0 and is still passed.
                    dynamic cash_flow_probable = cashflow.CF_P_RT_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard, x, xb, xt, i_vie, annee_nais,  r, m, e, g, table, rente, dur_max_gar, dur_max, per_cf, check);

                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }


        /// <summary>
        /// Tiered education annuity on death in invalidity. x and xt are doubles here, unlike the
        /// int ages of CF_P_RT_DC_INV, and there is no xb or rente: the amounts come from
        /// pal_1..pal_3 over the bands [x0,x1), [x1,x2), [x2,x3). Example from the descriptions: a
        /// first tier covering ages 0 to 5 inclusive uses x0=0 and x1=6. Nothing in this method
        /// checks that x0&lt;x1&lt;x2&lt;x3.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables d'une rente éducation avec palier en cas de décès en invalidité")]
        public static object[] CF_P_RE_DC_INV(
            [ExcelArgument(Description = "Age d'entrée en INVAL")] double age_INV,
            [ExcelArgument(Description = "Ancienneté en INVAL en année")] double anc_INV,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] double x,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = ActuAddin.Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age minimum du palier n°1 (exemple: si le 1er palier de la rente éducation est de 0 à 5 inclus : x0=0 et x1=6)")] int x0,
            [ExcelArgument(Description = "Age maximum du palier n°1 (exemple: si l'âge maximum est de 5 ans inclus, mettre 6 ans) (x1>x0)")] int x1,
            [ExcelArgument(Description = "Age maximum du palier n°2 (x2>x1) (à défaut de palier 2 mettre x2=x1+1)")] int x2,
            [ExcelArgument(Description = "Age maximum du palier n°3 (x3>x2) (à défaut de palier 23 mettre x3=x2+1)")] int x3,
            [ExcelArgument(Description = "montant annuel du palier n° 1")] double pal_1,
            [ExcelArgument(Description = "montant annuel du palier n° 2")] double pal_2,
            [ExcelArgument(Description = "montant annuel du palier n° 3")] double pal_3,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)


        {
            try
            {
                // Licence gate, as in the other functions.
                if (AddIn.ValidateLicense() == false)
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Twenty-two positional arguments: the bounds x0..x3 come before the amounts
                    // pal_1..pal_3, matching the C# parameter order.
                    dynamic cash_flow_probable = cashflow.CF_P_RE_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard, x, xt, i_vie, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, per_cf, check);

                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);
                }
            }
            catch (Exception ex)
            {
                // Logs the complete exception before only its message is surfaced.
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }




        /// <summary>
        /// Capital of 1 euro on death, starting in temporary incapacity; death may occur in
        /// incapacity or after moving to invalidity. anc_IJ and anc_limite_IJ are in months, while
        /// the INVAL variants use years. tx_surmortalite is required here, and etat_DC defaults to
        /// 0, which covers death in either state; 1 restricts it to incapacity and 2 to invalidity.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables relatifs au versement d'un capital de 1 euro en cas de décès en incapacité (état initial en IJ mais le décès peut avoir lieu en IJ ou en invalidité)")]

        public static object[] CF_P_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Taux de surmortalité")] double tx_surmortalite,
            [ExcelArgument(Description = "[Opt] 1 si DC en IJ; 2 si DC en INVAL sinon vide si DC en IJ ou en INVAL")] int etat_DC = 0, 
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)

        {
            try
            {
                // Licence gate, as in the other functions.
                if (AddIn.ValidateLicense() == false)
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Eleven positional arguments; etat_DC is passed as an int and its default 0
                    // reaches Python as 0, not as a missing value.
                    dynamic cash_flow_probable = cashflow.CF_P_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, r, tx_surmortalite, etat_DC, per_cf, check);

                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);

                }


            }
            catch (Exception ex)
            {
                // Same logging and error-cell path as the other functions.
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }
        }


        /// <summary>
        /// Temporary annuity on death, starting in incapacity, with the same life-annuity inputs as
        /// CF_P_RT_DC_INV plus the incapacity limits and etat_DC.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables d'une rente temporaire annuelle de 1 euro en cas de décès en état d'incapacité ou invalidité")]

        public static object[] CF_P_RT_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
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
            [ExcelArgument(Description = ActuAddin.Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Montant de la rente")] double rente,
            [ExcelArgument(Description = "[Opt] 1 si DC en IJ; 2 si DC en INVAL sinon vide si DC en IJ ou en INVAL")] int etat_DC = 0,
            [ExcelArgument(Description = "[Opt] Garantie avec durée maximale")] bool dur_max_gar = false,
            [ExcelArgument(Description = "[Opt] Durée max de la garantie en années")] int dur_max = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)

        {
            try
            {
                // Licence gate, as in the other functions.
                if (AddIn.ValidateLicense() == false)
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Twenty-two positional arguments. etat_DC comes right after rente and before
                    // dur_max_gar here, so the optional arguments are not in the same order as in
                    // CF_P_RT_DC_INV.
                    dynamic cash_flow_probable = cashflow.CF_P_RT_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xb, xt, i_vie, annee_nais, r, m, e, g, table,rente, etat_DC, dur_max_gar, dur_max, per_cf, check);

                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);

                }


            }
            catch (Exception ex)
            {
                // Same logging and error-cell path as the other functions.
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }


        }
        /// <summary>
        /// Tiered education annuity on death, starting in incapacity; it combines CF_P_RE_DC_INV's
        /// tier inputs with CF_P_DC_IJ's incapacity inputs. Here pal_1..pal_3 are described only as
        /// tiers, while in CF_P_RE_DC_INV they are annual amounts.
        /// </summary>
        [ExcelFunction(Category = CATEGORY, ExplicitRegistration = true, Description = "Cashflow probables d'une rente éducation avec palier en cas de décès en incapacité ou invalidité")]

        public static object[] CF_P_RE_DC_IJ(
            [ExcelArgument(Description = "Age d'entrée en IJ")] double age_IJ,
            [ExcelArgument(Description = "Ancienneté en IJ en mois")] double anc_IJ,
            [ExcelArgument(Description = "Ancienneté limite en IJ en mois (doit être inférieure ou égale à 36 mois)")] int anc_limite_IJ,
            [ExcelArgument(Description = "Age limite en IJ")] int age_limite_IJ,
            [ExcelArgument(Description = "Age limite en INVAL")] int age_limite_INV,
            [ExcelArgument(Description = "Taux d'actualisation iard")] double i_iard,
            [ExcelArgument(Description = "Age du bénéficiaire de la rente")] double x,
            [ExcelArgument(Description = "Age terme de la rente (130 si viaigère)")] double xt,
            [ExcelArgument(Description = "Taux d'actualisation vie")] double i_vie,
            [ExcelArgument(Description = "Année de naissance")] int annee_nais,
            [ExcelArgument(Description = "Taux de revalorisation")] double r,
            [ExcelArgument(Description = "Périodicité annuelle du paiement des rentes (1, 2, 4, 6 ou 12)")] double m,
            [ExcelArgument(Description = "e=-1 pour une rente à terme échu et e=1 pour une rente terme à échoir")] double e,
            [ExcelArgument(Description = "Frais de gestion")] double g,
            [ExcelArgument(Description = ActuAddin.Const.REGULATORY_TABLES)] string table,
            [ExcelArgument(Description = "Age minimum du palier n°1 (exemple: si le 1er palier de la rente éducation est de 0 à 5 inclus : x0=0 et x1=6)")] int x0,
            [ExcelArgument(Description = "Age maximum du palier n°1 (exemple: si l'âge maximum est de 5 ans inclus, mettre 6 ans) (x1>x0)")] int x1,
            [ExcelArgument(Description = "Age maximum du palier n°2 (x2>x1) (à défaut de palier 2 mettre x2=x1+1)")] int x2,
            [ExcelArgument(Description = "Age maximum du palier n°3 (x3>x2) (à défaut de palier 3 mettre x3=x2+1)")] int x3,
            [ExcelArgument(Description = "Palier n°1")] double pal_1,
            [ExcelArgument(Description = "Palier n°2")] double pal_2,
            [ExcelArgument(Description = "Palier n°3")] double pal_3,
            [ExcelArgument(Description = "[Opt] 0: DC en IJ ou IVAL, 1: si DC en IJ; 2 si DC en INVAL ")] int etat_DC = 0,
            [ExcelArgument(Description = "[Opt] Périodicité annuelle de regroupement des cashflow (1, 2, 4, 6 ou 12) - 12 par défaut-")] int per_cf = 12,
            [ExcelArgument(Description = "[Opt] check = 1: PM - CashFlow actualisés, check = 0:  CashFlow -0 par défaut-")] bool check = false)

        {
            try
            {

                // Licence gate, as in the other functions.
                if (AddIn.ValidateLicense() == false)
                {
                    AddIn.ThrowInvalidLicense();
                }

                using (Py.GIL())
                {
                    dynamic cashflow = Py.Import("Actu_CF");

                    // Twenty-five positional arguments, the longest call in this class; etat_DC
                    // sits between pal_3 and per_cf, and any change to the Python signature must
                    // be mirrored here argument for argument.
                    dynamic cash_flow_probable = cashflow.CF_P_RE_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard,x, xt, i_vie, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, etat_DC, per_cf, check);

                    return ActuAddin.Utils.ToVectorAcceptableByCSharp(cash_flow_probable);

                }

            }
            catch (Exception ex)
            {
                // Same logging and error-cell path as the other functions.
                _logger.Error(ex);
                return new object[] { "#ERROR " + ex.Message };
            }

        }

        /// <summary>
        /// Initialised by the CLR before any static field of the class is accessed, so it is
        /// available to every catch block; it is named after this type, which lets log
        /// configuration filter these entries.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(CashflowRecFunctions));
    }
}
