/*
 * Checks the death benefits paid during invalidity and incapacity by building each expected value
 * from other worksheet functions. These are a one-year or one-month death probability and
 * discounting at 2%. Where an annuity goes to a beneficiary, the expected value also uses that
 * person's one-year survival and annuity value. The state argument is checked to split: state 0
 * equals states 1 plus 2.
 */
using System;
using Xunit;

namespace Actu.Tests
{
    /// <summary>ACTU_REC: one-year and one-month cases worked from the death law, and the rules.</summary>
    public class RecTests
    {
        const double I = 0.02;
        static readonly double V = 1 / (1 + I);

        [Fact]
        public void DeathCapitalInInvalidity()
        {
            double q47 = Excel.Num("qx", "TD8890", 47);
            // Death in the year to 48 uses qx at 47 on TD8890 and is paid one year out.
            Assert.Equal(V * q47, Excel.Num("P_DC_INV", 45, 2, 48, I, 0, 0), 12);
            // The last argument 0.5 raises the capital by half.
            Assert.Equal(1.5 * V * q47, Excel.Num("P_DC_INV", 45, 2, 48, I, 0, 0.5), 12);
        }

        [Fact]
        public void AnnuityOnDeathInInvalidity()
        {
            double q47 = Excel.Num("qx", "TD8890", 47);
            // The beneficiary, aged 30, must survive the year on TV8890 before the annuity from 31
            // is valued.
            double alive = Excel.Num("pxk", "TV8890", 30, 1);
            double annuity = Excel.Num("ax_flex", 31, 0, 130, 0.01, 0, 0, 1, 1, 0, "TV8890");
            Assert.Equal(V * q47 * alive * 1000 * annuity, Excel.Num("P_RT_DC_INV", 45, 2, 48, I, 30, 0, 130, 0.01, 0, 0, 1, 1, 0, "TV8890", 1000), 9);
            double limited = Excel.Num("ax_flex", 31, 0, 36, 0.01, 0, 0, 1, 1, 0, "TV8890");
            // The true flag with 5 makes the annuity end at 36, which is 31 plus 5.
            Assert.Equal(V * q47 * alive * 1000 * limited, Excel.Num("P_RT_DC_INV", 45, 2, 48, I, 30, 0, 130, 0.01, 0, 0, 1, 1, 0, "TV8890", 1000, true, 5), 9);
        }

        [Fact]
        public void EducationAnnuityOnDeathInInvalidity()
        {
            double q47 = Excel.Num("qx", "TD8890", 47);
            double alive = Excel.Num("pxk", "TV8890", 10, 1);
            // The education annuity is valued at the child's age 11, one year after the age 10
            // given to P_RE_DC_INV.
            double education = Excel.Num("P_RE", 11, 25, 0.01, 0, 0, 1, 1, 0, "TV8890", 0, 15, 18, 25, 1000, 2000, 3000);
            Assert.Equal(V * q47 * alive * education, Excel.Num("P_RE_DC_INV", 45, 2, 48, I, 10, 25, 0.01, 0, 0, 1, 1, 0, "TV8890", 0, 15, 18, 25, 1000, 2000, 3000), 9);
        }

        [Fact]
        public void DeathCapitalInIncapacity()
        {
            // The one-month death probability comes from two lxx_DC_IJ cells at seniority 0 and 1
            // and is discounted a twelfth of a year.
            double qMonth = 1 - Excel.Num("lxx_DC_IJ", 45, 1) / Excel.Num("lxx_DC_IJ", 45, 0);
            Assert.Equal(Math.Pow(V, 1 / 12.0) * qMonth, Excel.Num("P_DC_IJ", 45, 0, 1, 65, 62, I, 0, 0, 1), 12);
            double both = Excel.Num("P_DC_IJ", 45, 0, 36, 65, 62, I, 0, 0.2, 0);
            // The last argument 0 gives the total, and 1 and 2 give its two parts, which must add
            // up.
            Assert.Equal(both, Excel.Num("P_DC_IJ", 45, 0, 36, 65, 62, I, 0, 0.2, 1) + Excel.Num("P_DC_IJ", 45, 0, 36, 65, 62, I, 0, 0.2, 2), 12);
            // A nonzero 0.2 argument must raise the value above the 0 case.
            Assert.True(both > Excel.Num("P_DC_IJ", 45, 0, 36, 65, 62, I, 0, 0, 0));
        }

        [Fact]
        public void AnnuitiesOnDeathInIncapacity()
        {
            // The three calls differ only in the final state argument, 0, 1 or 2.
            object[] Rt(int etat) => new object[] { 45, 0, 36, 65, 62, I, 30, 0, 60, 0.01, 0, 0, 1, 1, 0, "TV8890", 1, etat };
            double rt = Excel.Num("P_RT_DC_IJ", Rt(0));
            Assert.Equal(rt, Excel.Num("P_RT_DC_IJ", Rt(1)) + Excel.Num("P_RT_DC_IJ", Rt(2)), 10);
            // one education tier of 1 a year up to xt is the annuity of 1 a year up to xt
            Assert.Equal(rt, Excel.Num("P_RE_DC_IJ", 45, 0, 36, 65, 62, I, 30, 60, 0.01, 0, 0, 1, 1, 0, "TV8890", 0, 60, 60, 60, 1, 0, 0, 0), 10);
        }
    }
}
