/*
 * Checks the life functions against closed forms on the 'certaine' table, whose values reduce to
 * powers of V. They are also checked against mortality table cells and against identities between
 * functions. V is the one-year discount factor at 2%, and Annuity sums its powers between two
 * exponents inclusive. Table names can carry a shock suffix or a VIE variant, and generational
 * tables refuse a call without a birth year.
 */
using System;
using System.Linq;
using Xunit;

namespace Actu.Tests
{
    /// <summary>ACTU_VIE and lx / edit_table: closed forms on 'certaine', table cells, identities.</summary>
    public class VieTests
    {
        const double I = 0.02;
        static readonly double V = 1 / (1 + I);
        /// <summary>
        /// Sum of V^k for k from 'from' to 'to' inclusive, so Annuity(1, 21) has 21 terms.
        /// </summary>
        static double Annuity(int from, int to) => Enumerable.Range(from, to - from + 1).Sum(k => Math.Pow(V, k));

        [Fact]
        public void TableFunctionsReadTheTables()
        {
            Assert.Equal(1 - 84558.0 / 85538, Excel.Num("qx", "TH0002DC", 60), 12);
            // pxk from 58 over 2 years is l60 / l58.
            Assert.Equal(85538.0 / 87329, Excel.Num("pxk", "TH0002DC", 58, 2), 12);
            Assert.Equal(94702.0, Excel.Num("lx", "TG05H", 65, 1960));
            // With "0" edit_table lists table names in column 0; with a name it lists age and lx,
            // the row index equal to the age.
            var list = (object[,])Excel.Call("edit_table", "0");
            Assert.Contains("TD8890", Enumerable.Range(0, list.GetLength(0)).Select(r => list[r, 0]));
            var rows = (object[,])Excel.Call("edit_table", "TH0002DC");
            Assert.Equal(new object[] { 60, 85538.0 }, new[] { rows[60, 0], rows[60, 1] });
        }

        [Fact]
        public void TableNamesShocksAndBirthYears()
        {
            // The suffix _-10 gives 1.1 times the plain qx at 60.
            Assert.Equal(1.1 * (1 - 80602.0 / 81884), Excel.Num("qx", "TD8890_-10", 60), 12);
            // At 60, TH0002VIE equals TH0002DC at 53, but at 10 the two agree.
            Assert.Equal(Excel.Num("qx", "TH0002DC", 53), Excel.Num("qx", "TH0002VIE", 60), 12);
            Assert.Equal(Excel.Num("qx", "TH0002DC", 10), Excel.Num("qx", "TH0002VIE", 10), 12);
            Assert.Equal("#ERROR année de naissance obligatoire pour la table TG05H", Excel.Call("lx", "TG05H", 65));
            Assert.StartsWith("#ERROR âge 20 antérieur", (string)Excel.Call("lx", "TG05H", 20, 1960));
            Assert.Equal("#ERROR table inconnue : XX", Excel.Call("ax", "XX", 60, I));
            // An integer and a double birth year give the same value.
            Assert.Equal(Excel.Num("ax", "TG05H", 65, 0.01, 1960), Excel.Num("ax", "TG05H", 65, 0.01, 1960.0), 12);
            Assert.InRange(Excel.Num("ax", "TG05H", 65, 0.01, 1960), 18, 24);
        }

        [Fact]
        public void DeathCapitals()
        {
            // On 'certaine' the death capital at 100 is a single payment 22 years out.
            Assert.Equal(Math.Pow(V, 22), Excel.Num("Ax_", "certaine", 100, I), 12);
            var a = Excel.Num("ax_flex", 40, 0, 130, I, 0, 0, 1, 1, 0, "TH0002DC");
            // Identity A = 1 − d·ä with d = i/(1+i), where ä is the yearly in-advance annuity from
            // ax_flex.
            Assert.Equal(1 - I / (1 + I) * a, Excel.Num("Ax_", "TH0002DC", 40, I), 10);
            double r = 0.01, l60 = 85538, l61 = 84558, l62 = 83514;
            // Two years of cover from 60 to 62, each payment revalued at r per year and discounted
            // at I.
            Assert.Equal((l60 - l61) / l60 * V * (1 + r) + (l61 - l62) / l60 * V * V * (1 + r) * (1 + r),
                Excel.Num("Ax_n", "TH0002DC", 60, 62, I, r), 12);
            // With 'certaine' as the second life, the joint function reduces to the single-life
            // value.
            Assert.Equal(Excel.Num("Ax_", "TH0002DC", 60, I), Excel.Num("Axy_", "TH0002DC", "certaine", 60, 30, I), 12);
        }

        [Fact]
        public void Annuities()
        {
            Assert.Equal(Annuity(1, 21), Excel.Num("ax", "certaine", 100, I), 12);
            Assert.Equal(Annuity(0, 9), Excel.Num("axn", "certaine", 40, 10, I, 0), 12);
            Assert.Equal(10, Excel.Num("axn", "certaine", 40, 10, I, I), 12);
            Assert.Equal(Excel.Num("ax", "TH0002DC", 60, I), Excel.Num("axy", "TH0002DC", "certaine", 60, 30, I), 12);
        }

        [Fact]
        public void FractionalAgesInterpolate()
        {
            // Age 60.25 takes three quarters of the age-60 value and a quarter of the age-61
            // value.
            Assert.Equal(0.75 * Excel.Num("ax", "TH0002DC", 60, I) + 0.25 * Excel.Num("ax", "TH0002DC", 61, I),
                Excel.Num("ax", "TH0002DC", 60.25, I), 12);
        }

        [Fact]
        public void FlexibleAnnuityPaymentTerms()
        {
            double v12 = Math.Pow(V, 1.0 / 12), advance = Excel.Num("ax_flex", 60, 0, 70, I, 0, 0, 12, 1, 0, "certaine");
            // Monthly in advance over 10 years: (1 − V^10) / (12(1 − V^(1/12))).
            Assert.Equal((1 - Math.Pow(V, 10)) / (12 * (1 - v12)), advance, 10);
            // Term −1 moves each payment a month later, multiplying the value by V^(1/12).
            Assert.Equal(advance * v12, Excel.Num("ax_flex", 60, 0, 70, I, 0, 0, 12, -1, 0, "certaine"), 10);
            // From 65 to 75 the value is the 10-year annuity discounted 5 years, times 1.01 for
            // the 0.01 argument.
            Assert.Equal(advance * Math.Pow(V, 5) * 1.01, Excel.Num("ax_flex", 60, 65, 75, I, 0, 0, 12, 1, 0.01, "certaine"), 10);
        }

        [Fact]
        public void ReversionaryAnnuityParts()
        {
            // typ picks the part: 0 both, 1 the first life's own annuity, 2 the 60% reversion;
            // dead marks the first life as already dead.
            object[] Args(int typ, bool dead) => new object[] { 60, 0, 130, 55, 0, 130, 0.6, I, 12, 1, 0, "TH0002DC", "TF0002DC", 0, 0, typ, dead };
            double both = Excel.Num("ax_y_flex", Args(0, false)), own = Excel.Num("ax_y_flex", Args(1, false)), reversion = Excel.Num("ax_y_flex", Args(2, false));
            Assert.Equal(both, own + reversion, 10);
            Assert.Equal(Excel.Num("ax_flex", 60, 0, 130, I, 0, 0, 12, 1, 0, "TH0002DC"), own, 10);
            // With the first life dead, the whole value is 60% of the second life's annuity.
            Assert.Equal(0.6 * Excel.Num("ax_flex", 55, 0, 130, I, 0, 0, 12, 1, 0, "TF0002DC"), Excel.Num("ax_y_flex", Args(0, true)), 10);
            // The reversion lies above 0.1 and below the full 60% annuity of the second life.
            Assert.InRange(reversion, 0.1, 0.6 * Excel.Num("ax_flex", 55, 0, 130, I, 0, 0, 12, 1, 0, "TF0002DC"));
        }

        [Fact]
        public void EducationAnnuityTiers()
        {
            // Without discounting on 'certaine', P_RE sums the tiers: 5 years at 1000 to age 10, 8
            // at 2000 to 18, and 7 at 3000 to 25.
            Assert.Equal(5 * 1000 + 8 * 2000 + 7 * 3000.0, Excel.Num("P_RE", 5, 25, 0, 0, 0, 1, 1, 0, "certaine", 0, 10, 18, 25, 1000, 2000, 3000), 8);
            // An end at 20 cuts the top tier to 2 years.
            Assert.Equal(5 * 1000 + 8 * 2000 + 2 * 3000.0, Excel.Num("P_RE", 5, 20, 0, 0, 0, 1, 1, 0, "certaine", 0, 10, 18, 25, 1000, 2000, 3000), 8);
            // Starting at 18, only the top tier remains.
            Assert.Equal(7 * 3000.0, Excel.Num("P_RE", 18, 30, 0, 0, 0, 1, 1, 0, "certaine", 0, 10, 18, 25, 1000, 2000, 3000), 8);
        }
    }
}
