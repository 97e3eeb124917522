/*
 * Expected values are built inside the test from V = 1/1.02 and the survivor counts of TH0002DC
 * (85538 at 60, 84558 at 61) and TF0002DC (98921 at 30, 98879 at 31). Only the add-in side reads
 * the loaded tables.
 */
using System;
using System.Linq;
using Xunit;

namespace Actu.Tests
{
    /// <summary>ACTU_COMMUT: table cells, closed forms on 'certaine', and the ratios that give Ax and ax.</summary>
    public class CommutTests
    {
        const double I = 0.02;
        static readonly double V = 1 / (1 + I);

        [Fact]
        public void SingleLife()
        {
            Assert.Equal(Math.Pow(V, 60) * 85538, Excel.Num("Dx", "TH0002DC", 60, I), 6);
            Assert.Equal(Math.Pow(V, 61) * (85538 - 84558), Excel.Num("Cx", "TH0002DC", 60, I), 6);
            // 'certaine' gives 22 terms from age 100, so Nx = V^100 + … + V^121, and Mx is V^122.
            Assert.Equal(Enumerable.Range(0, 22).Sum(k => Math.Pow(V, 100 + k)), Excel.Num("Nx", "certaine", 100, I), 12);
            Assert.Equal(Enumerable.Range(0, 22).Sum(k => (k + 1) * Math.Pow(V, 100 + k)), Excel.Num("Sx", "certaine", 100, I), 12);
            Assert.Equal(Math.Pow(V, 122), Excel.Num("Mx", "certaine", 100, I), 14);
            Assert.Equal(22 * Math.Pow(V, 122), Excel.Num("Rx", "certaine", 100, I), 14);
            double d40 = Excel.Num("Dx", "TH0002DC", 40, I);
            Assert.Equal(Excel.Num("Ax_", "TH0002DC", 40, I), Excel.Num("Mx", "TH0002DC", 40, I) / d40, 10);
            // Nx at 41 over Dx at 40, so ax here starts paying one year after age x.
            Assert.Equal(Excel.Num("ax", "TH0002DC", 40, I), Excel.Num("Nx", "TH0002DC", 41, I) / d40, 10);
        }

        [Fact]
        public void JointLivesOnTwoTables()
        {
            object[] At(int x, int y) => new object[] { "TH0002DC", "TF0002DC", x, y, I };
            double d = Excel.Num("Dxy", At(60, 30));
            // Only 2 decimals are checked, since Dxy is a product of two survivor counts, about
            // 8.46e9 before discounting.
            Assert.Equal(Math.Pow(V, 60) * 85538 * 98921, d, 2);
            Assert.Equal(Math.Pow(V, 61) * (85538.0 * 98921 - 84558.0 * 98879), Excel.Num("Cxy", At(60, 30)), 2);
            Assert.Equal(Excel.Num("Axy_", "TH0002DC", "TF0002DC", 60, 30, I), Excel.Num("Mxy", At(60, 30)) / d, 10);
            Assert.Equal(Excel.Num("axy", "TH0002DC", "TF0002DC", 60, 30, I), Excel.Num("Nxy", At(61, 31)) / d, 10);
            // S at (60,30) minus S at (61,31) must give N at (60,30), and R minus R likewise gives
            // M.
            Assert.Equal(Excel.Num("Nxy", At(60, 30)), Excel.Num("Sxy", At(60, 30)) - Excel.Num("Sxy", At(61, 31)), 2);
            Assert.Equal(Excel.Num("Mxy", At(60, 30)), Excel.Num("Rxy", At(60, 30)) - Excel.Num("Rxy", At(61, 31)), 2);
        }
    }
}
