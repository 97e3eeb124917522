/*
 * Holds a constant help text that names the regulatory tables and points to edit_table(0) for the
 * full list.
 */
namespace ActuAddin
{
    static class Const
    {
        // Tables de régulatoire
        internal const string REGULATORY_TABLES = "TG05H, TG05F, TG05U, TH0002VIE, TF0002VIE, TH0002DC, TF0002DC,  certaine... Faire un edit_table(0) pour connaître les tables disponibles";
    }

}
