/*
 * Each case goes first to the valuation function and then to its CF_ counterpart, with one or two
 * arguments appended, so both must accept the same leading argument list. Excel.Num and
 * Excel.Vector call through the registry with a valid licence status set on each call.
 */
using System;
using System.Linq;
using Xunit;

namespace Actu.Tests
{
    /// <summary>The *_CASH_FLOW functions: at rates 0 the payments add up to the value, with check the
    /// value less the discounted payments is 0; exact vectors; per_cf; an empty schedule.</summary>
    public class CashflowTests
    {
        /// <summary>
        /// Each row is a worksheet function name and its argument list in order. Most rows pass
        /// zero rates, which is what lets the undiscounted payments add up to the value.
        /// </summary>
        public static readonly object[][] Cases =
        {
            new object[] { "ax", new object[] { "TH0002DC", 60, 0, 0 } },
            new object[] { "axn", new object[] { "TH0002DC", 60, 10, 0, 0.01, 0 } },
            new object[] { "axy", new object[] { "TH0002DC", "TF0002DC", 60, 55, 0, 0, 0 } },
            new object[] { "Ax_", new object[] { "TH0002DC", 60, 0, 0 } },
            new object[] { "Ax_n", new object[] { "TH0002DC", 60, 70, 0, 0.01, 0 } },
            new object[] { "Axy_", new object[] { "TH0002DC", "TF0002DC", 60, 55, 0, 0, 0 } },
            new object[] { "ax_flex", new object[] { 60, 65, 90, 0, 0, 0.01, 12, 1, 0.02, "TD8890" } },
            new object[] { "ax_y_flex", new object[] { 60, 0, 130, 55, 0, 130, 0.6, 0, 4, -1, 0, "TH0002DC", "TF0002DC", 0, 0, 0, false } },
            new object[] { "P_RE", new object[] { 5, 25, 0, 0, 0, 12, 1, 0, "TV8890", 0, 10, 18, 25, 1000, 2000, 3000 } },
            new object[] { "P_IJ", new object[] { 40, 0, 36, 65, 0, 0, 0 } },
            new object[] { "P_INV", new object[] { 45, 2, 62, 0, 0, 0 } },
            new object[] { "P_REA", new object[] { 40, 0, 36, 62, 0, 0, 0, false } },
            new object[] { "P_INV_CRET_EA", new object[] { 45, 2, 62, 0, 0, 0, 0, 1960, "TG05H", 12, 1 } },
            new object[] { "P_DC_INV", new object[] { 45, 2, 62, 0, 0, 0 } },
            new object[] { "P_RT_DC_INV", new object[] { 45, 2, 62, 0, 30, 0, 130, 0, 0, 0, 12, 1, 0, "TV8890", 1000, false, 0 } },
            new object[] { "P_RE_DC_INV", new object[] { 45, 2, 62, 0, 10, 25, 0, 0, 0, 12, 1, 0, "TV8890", 0, 10, 18, 25, 1000, 2000, 3000 } },
            new object[] { "P_DC_IJ", new object[] { 45, 0, 36, 65, 62, 0, 0, 0, 0 } },
            new object[] { "P_RT_DC_IJ", new object[] { 45, 0, 36, 65, 62, 0, 30, 0, 130, 0, 0, 0, 12, 1, 0, "TV8890", 1000, 0, false, 0 } },
            new object[] { "P_RE_DC_IJ", new object[] { 45, 0, 36, 65, 62, 0, 10, 25, 0, 0, 0, 12, 1, 0, "TV8890", 0, 10, 18, 25, 1000, 2000, 3000, 0 } },
        };

        [Theory]
        [MemberData(nameof(Cases))]
        public void PaymentsAddUpToTheValue(string function, object[] args)
        {
            double value = Excel.Num(function, args);
            Assert.True(value > 0);
            // The trailing 1 and 12 are the next argument to CF_. Both vectors must sum to the
            // value within 8 decimals, so changing that argument may split the entries differently
            // but must keep their total.
            var annual = Excel.Vector("CF_" + function, args.Concat(new object[] { 1 }).ToArray());
            var monthly = Excel.Vector("CF_" + function, args.Concat(new object[] { 12 }).ToArray());
            Assert.Equal(value, annual.Sum(), 8);
            Assert.Equal(value, monthly.Sum(), 8);
            // A true after the 12 makes CF_ return a single entry, which must be 0 within 8
            // decimals.
            Assert.Equal(0, Excel.Vector("CF_" + function, args.Concat(new object[] { 12, true }).ToArray()).Single(), 8);
        }

        [Fact]
        public void ExactVectors()
        {
            // On 'certaine' from 100 at rate 0.01, the first entry is 0 and the next 21 are 1.
            // Only the first 22 entries are compared.
            Assert.Equal(new[] { 0.0 }.Concat(Enumerable.Repeat(1.0, 21)), Excel.Vector("CF_ax", "certaine", 100, 0.01, 0, 1).Take(22));
            // Compared within 1e-12, so the flows must equal these four-decimal figures exactly.
            Assert.Equal(new[] { 1, 0.4073, 0.2652 }, Excel.Vector("CF_P_IJ", 40, 0, 3, 65, 0.01, 0, 0), new Comparer());
            // With a trailing 1 the three flows collapse into one entry equal to their sum: 1 +
            // 0.4073 + 0.2652 = 1.6725.
            Assert.Equal(new[] { 1.6725 }, Excel.Vector("CF_P_IJ", 40, 0, 3, 65, 0.01, 0, 0, 1), new Comparer());
            Assert.Equal(new[] { 0.0 }, Excel.Vector("CF_ax_flex", 60, 0, 50, 0.01, 0, 0, 12, 1, 0, "TD8890"));
        }

        /// <summary>
        /// Tolerance-based equality cannot be hashed consistently, so every value hashes to 0 and
        /// Equals alone decides.
        /// </summary>
        class Comparer : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-12;
            public int GetHashCode(double a) => 0;
        }
    }
}
