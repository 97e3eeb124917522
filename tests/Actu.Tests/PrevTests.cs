/*
 * Checks the incapacity and invalidity functions against values read from the law tables. The lxx_
 * functions return raw counts by age and seniority. The P_ functions are expected to equal monthly
 * sums of those counts taken as shares of the starting count, discounted by a twelfth of a year
 * per month.
 */
using System;
using System.Linq;
using Xunit;

namespace Actu.Tests
{
    /// <summary>ACTU_PREV and the lxx_ coefficients, worked from cells of the BCAC laws.</summary>
    public class PrevTests
    {
        [Fact]
        public void LawCoefficients()
        {
            // Raw cells: 4073 reappears as the 0.4073 month-1 flow in IncapacityBenefit.
            Assert.Equal(4073.0, Excel.Num("lxx_IJ", 40, 1));
            Assert.Equal(9619.0, Excel.Num("lxx_INV", 45, 2));
            Assert.Equal(2.0, Excel.Num("lxx_IJ_to_INV", 40, 1));
            Assert.Equal(80602.0, Excel.Num("lxx_DC_IJ", 60, 12));
            Assert.Equal(79243.0, Excel.Num("lxx_DC_INV", 60, 2));
            // Ages below 23 are read at 23, while ages above 66 are refused with an error text.
            Assert.Equal(Excel.Num("lxx_IJ", 23, 1), Excel.Num("lxx_IJ", 20, 1));
            Assert.Equal("#ERROR âge 70 hors de la loi de maintien en incapacité (23 à 66 ans)", Excel.Call("lxx_IJ", 70, 1));
            Assert.Equal("#ERROR ancienneté 37 hors de la loi de maintien en incapacité (0 à 36 mois)", Excel.Call("P_IJ", 40, 37, 36, 65, 0, 0, 0));
            // At age 61 and seniority 5 the invalidity law gives 0 rather than an error.
            Assert.Equal(0.0, Excel.Num("lxx_INV", 61, 5));
        }

        [Fact]
        public void IncapacityBenefit()
        {
            double v = 1 / 1.01;
            // Three monthly flows at age 40 at 1%: month 0 pays 1, months 1 and 2 pay 0.4073 and
            // 0.2652, discounted by v to the power of months over 12.
            Assert.Equal(1 + 0.4073 * Math.Pow(v, 1 / 12.0) + 0.2652 * Math.Pow(v, 2 / 12.0), Excel.Num("P_IJ", 40, 0, 3, 65, 0.01, 0, 0), 12);
            // Age 40.5 is interpolated linearly: half the age-40 sum plus half the age-41 sum.
            Assert.Equal(0.5 * (1 + 0.4073 + 0.2652) + 0.5 * (1 + 0.4214 + 0.2776), Excel.Num("P_IJ", 40.5, 0, 3, 65, 0, 0, 0), 12);
            // Seniority 0.5 blends the seniority-0 flows with those starting a month later,
            // rescaled so month 1 counts as 1: 1 + 0.2652 / 0.4073.
            Assert.Equal(0.5 * (1 + 0.4073 + 0.2652) + 0.5 * (1 + 0.2652 / 0.4073), Excel.Num("P_IJ", 40, 0.5, 3, 65, 0, 0, 0), 12);
            // Flows stop at whichever comes first, the duration or the end age: 12 months to 65
            // equals 36 months capped at age 41.
            Assert.Equal(Excel.Num("P_IJ", 40, 0, 12, 65, 0.01, 0, 0), Excel.Num("P_IJ", 40, 0, 36, 41, 0.01, 0, 0), 12);
            // The last argument 0.1 scales the whole sum by 1.1.
            Assert.Equal(1.1 * (1 + 0.4073 + 0.2652), Excel.Num("P_IJ", 40, 0, 3, 65, 0, 0, 0.1), 12);
        }

        [Fact]
        public void InvalidityPension()
        {
            // Twelve flows of a twelfth each, the count interpolated linearly from 9619 toward
            // 9458 over the year and divided by 9619.
            double expected = Enumerable.Range(0, 12).Sum(j => (9619 - (9619 - 9458) * j / 12.0) / 9619 / 12);
            Assert.Equal(expected, Excel.Num("P_INV", 45, 2, 48, 0, 0, 0), 12);
            Assert.InRange(Excel.Num("P_INV", 45, 2, 62, 0.01, 0, 0), 8, 15);
        }

        [Fact]
        public void PensionAwaitingInvalidity()
        {
            double inv1 = Excel.Num("P_INV", 40 + 1 / 12.0, 0, 62, 0, 0, 0), inv2 = Excel.Num("P_INV", 40 + 2 / 12.0, 0, 62, 0, 0, 0);
            // P_REA combines P_INV one and two months later. The final flag switches the weights
            // from 1 and 2 to 1.5 and 1, and the sum is divided by 10000.
            Assert.Equal((1 * inv1 + 2 * inv2) / 10000, Excel.Num("P_REA", 40, 0, 2, 62, 0, 0, 0, true), 12);
            Assert.Equal((1.5 * inv1 + 1 * inv2) / 10000, Excel.Num("P_REA", 40, 0, 2, 62, 0, 0, 0, false), 12);
        }

        [Fact]
        public void InvalidUntilRetirementThenLifeAnnuity()
        {
            // The share still counted at step 17 out of 9619 at step 2, discounted 15 years at 2%,
            // times a monthly annuity from 62 on TG05H for birth year 1960.
            double still = Excel.Num("lxx_INV", 45, 17) / 9619;
            double annuity = Excel.Num("ax_flex", 62, 0, 130, 0.01, 1960, 0, 12, 1, 0, "TG05H");
            Assert.Equal(still * Math.Pow(1.02, -15) * annuity, Excel.Num("P_INV_CRET_EA", 45, 2, 62, 0, 0.02, 0.01, 0, 1960, "TG05H", 12, 1), 10);
        }
    }
}
