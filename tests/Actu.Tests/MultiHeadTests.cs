/*
 * Checks the worksheet functions that apply one formula to many rows at once, plus the reserve
 * function Vxk. Each row holds a table name, an age, a rate and an optional birth year, or a set
 * of numeric arguments. Func_by_matrix and s_Func_by_matrix answer asynchronously, so those tests
 * go through Async. Async expects the placeholder text on the first call, waits for pending work,
 * then repeats the identical call to read the result. Most row values are compared with the
 * matching single-row call, so the matrix functions are checked against the scalar ones.
 */
using ExcelDna.Integration;
using System;
using Xunit;

namespace Actu.Tests
{
    /// <summary>Func_by_matrix, s_Func_by_matrix, c_Func_by_matrix, Func_by_range, and the reserve Vxk.</summary>
    public class MultiHeadTests
    {
        /// <summary>
        /// The first two heads leave the fourth column as ExcelEmpty, and the third gives the birth
        /// year 1950. This matches the five-argument single call for TG05F below.
        /// </summary>
        static readonly object[,] Heads = { { "TH0002DC", 60.0, 0.01, ExcelEmpty.Value }, { "TD8890", 50.0, 0.02, ExcelEmpty.Value }, { "TG05F", 70.0, 0.01, 1950.0 } };

        /// <summary>As Excel does: the first call answers while the computation runs, a later one gives its result.</summary>
        static object Async(string name, params object[] args)
        {
            Assert.Equal("Calcul en cours...", Excel.Call(name, args));
            // The result is read by a second call with exactly the same name and arguments, so
            // args must be passed through unchanged.
            ExcelAsyncUtil.WaitPending();
            return Excel.Call(name, args);
        }

        [Fact]
        public void ByMatrixEqualsTheSingleCalls()
        {
            // The whole range goes in as one argument, and the result holds one row per head with
            // its value in column 0.
            var result = (object[,])Async("Func_by_matrix", "ax", Heads);
            // Twelve decimal places of tolerance require the matrix path to reproduce the single
            // call almost exactly.
            Assert.Equal(Excel.Num("ax", "TH0002DC", 60, 0.01), (double)result[0, 0], 12);
            Assert.Equal(Excel.Num("ax", "TD8890", 50, 0.02), (double)result[1, 0], 12);
            Assert.Equal(Excel.Num("ax", "TG05F", 70, 0.01, 1950), (double)result[2, 0], 12);
            // two cells, one function, other ranges: each gets the result of its own range
            var other = new object[,] { { "TD8890", 50.0, 0.02, ExcelEmpty.Value } };
            // Calling again with Heads after its result was read answers with the placeholder once
            // more. The wait inside the Async call that follows finishes this pending call too, so
            // the plain call below reads Heads' result directly.
            Assert.Equal("Calcul en cours...", Excel.Call("Func_by_matrix", "ax", Heads));
            Assert.Equal(result[1, 0], ((object[,])Async("Func_by_matrix", "ax", other))[0, 0]);
            Assert.Equal(result[0, 0], ((object[,])Excel.Call("Func_by_matrix", "ax", Heads))[0, 0]);
        }

        [Fact]
        public void ByMatrixPadsCashFlowRowsAndMarksAFailingHead()
        {
            // Each row has the shape of a P_IJ call (age, seniority, months, end age and three
            // zero rates). The row asking for 2 months gets its flows 1 and 0.4073 and then a 0
            // pad, so every row is as wide as the longest, 3.
            var result = (object[,])Async("Func_by_matrix", "CF_P_IJ", new object[,] { { 40.0, 0.0, 3.0, 65.0, 0.0, 0.0, 0.0 }, { 40.0, 0.0, 2.0, 65.0, 0.0, 0.0, 0.0 }, { 70.0, 0.0, 2.0, 75.0, 0.0, 0.0, 0.0 } });
            Assert.Equal(new object[] { 1.0, 0.4073, 0.0 }, new[] { result[1, 0], result[1, 1], result[1, 2] });
            Assert.Equal(0.2652, (double)result[0, 2], 12);
            // Age 70 lies outside the 23-to-66 range of the incapacity law, so only that row
            // becomes the text erreur while the others still compute.
            Assert.Equal("erreur", result[2, 0].ToString());
        }

        [Fact]
        public void SumByMatrixWeighsByTheAmounts()
        {
            // The first column is an amount that weights each head's value, and s_Func_by_matrix
            // returns the weighted sum in one cell: 2·ax + 3·ax.
            var heads = new object[,] { { 2.0, "TH0002DC", 60.0, 0.01 }, { 3.0, "TD8890", 50.0, 0.02 } };
            var result = (object[,])Async("s_Func_by_matrix", "ax", heads);
            Assert.Equal(2 * Excel.Num("ax", "TH0002DC", 60, 0.01) + 3 * Excel.Num("ax", "TD8890", 50, 0.02), (double)result[0, 0], 10);
            // an edited amount is computed again
            Assert.Equal("Calcul en cours...", Excel.Call("s_Func_by_matrix", "ax", heads));
            // The array is edited in place while a computation with the old amount is pending. The
            // test requires the new amount 4 to give 4·ax + 3·ax, not the earlier 2·ax + 3·ax.
            heads[0, 0] = 4.0;
            Assert.Equal(4 * Excel.Num("ax", "TH0002DC", 60, 0.01) + 3 * Excel.Num("ax", "TD8890", 50, 0.02), (double)((object[,])Async("s_Func_by_matrix", "ax", heads))[0, 0], 10);
            heads[0, 0] = 2.0;
            // Restoring the amount 2 gives back the first result with a plain call, since the
            // placeholder call above started that computation and the later wait finished it.
            Assert.Equal(result[0, 0], ((object[,])Excel.Call("s_Func_by_matrix", "ax", heads))[0, 0]);
        }

        [Fact]
        public void CheckByMatrixGivesTheReasons()
        {
            // c_Func_by_matrix is called without Async and returns one text per row: OK or the
            // reason the row fails.
            var result = (object[,])Excel.Call("c_Func_by_matrix", "ax", new object[,] {
                { "TH0002DC", 60.0, 0.01 }, { "TH0002DC", "a", 0.01 }, { "XX", 60.0, 0.01 }, { "TH0002DC", 150.0, 0.01 } });
            Assert.Equal("OK", result[0, 0]);
            Assert.Equal("type de l'argument x : nombre attendu", result[1, 0]);
            Assert.Equal("table inconnue : XX", result[2, 0]);
            Assert.Equal("âge 150 hors de la table TH0002DC (0 à 112 ans)", result[3, 0]);
        }

        [Fact]
        public void ByRangeBroadcastsSingleValues()
        {
            // A single table name is broadcast against the two-row age column, so row 1 is qx at
            // 61.
            var result = (object[,])Excel.Call("Func_by_range", "qx", "TH0002DC", new object[,] { { 60.0 }, { 61.0 } });
            Assert.Equal(Excel.Num("qx", "TH0002DC", 61), (double)result[1, 0], 12);
            // Two names against three ages cannot be paired, so the call returns an error text in
            // the first cell rather than throwing.
            var refused = (object[,])Excel.Call("Func_by_range", "qx", new object[,] { { "TH0002DC" }, { "TF0002DC" } }, new object[,] { { 60.0 }, { 61.0 }, { 62.0 } });
            Assert.Equal("#ERROR les vecteurs doivent avoir la même longueur", refused[0, 0]);
            // A scalar age with an unknown name still comes back as a matrix, with the error text
            // in cell [0,0].
            Assert.Equal("#ERROR table inconnue : TH0002'DC", ((object[,])Excel.Call("Func_by_range", "qx", "TH0002'DC", 60.0))[0, 0]);
        }

        [Fact]
        public void ReserveWorkedByHand()
        {
            // The death probability at 60 is worked from the two lx cells of TH0002DC at 60 and
            // 61.
            double q60 = 1 - 84558.0 / 85538;
            // Expected value for this argument set: 1000 times q60 discounted one year at 2%,
            // minus 100.
            Assert.Equal(1000 * q60 / 1.02 - 100, Excel.Num("Vxk", "TH0002DC", 60, 0, 1, 0, 0, 0, 0, 0, 100, 0.02, 0, 1, 1000, 0, 0, 0), 10);
            // Only the second-to-last argument changes, to 1, and the 100 no longer comes off.
            Assert.Equal(1000 * q60 / 1.02, Excel.Num("Vxk", "TH0002DC", 60, 0, 1, 0, 0, 0, 0, 0, 100, 0.02, 0, 1, 1000, 0, 1, 0), 10);
            // With the third and fourth arguments both 10, these two cases differ only in the
            // fifteenth argument: 1 gives exactly 1000, 0 gives 0.
            Assert.Equal(1000, Excel.Num("Vxk", "TH0002DC", 60, 10, 10, 0, 0, 0, 0, 50, 50, 0.02, 0, 1, 1000, 1, 0, 0), 10);
            Assert.Equal(0, Excel.Num("Vxk", "TH0002DC", 60, 10, 10, 0, 0, 0, 0, 50, 50, 0.02, 0, 1, 1000, 0, 0, 0), 10);
        }
    }
}
