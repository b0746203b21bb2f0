/*
 * These tests call Melnora_CHE1.AnalysisHrv with RR intervals and per-beat types, passing it an
 * unmanaged buffer sized and laid out as HrvReport, and read fields back at their marshalled
 * offsets. One test checks statistics built from normal beats only, and the other checks the
 * refusals.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace NT.Plugins.Melnora.Tests
{
    public class Melnora_CHE1Tests
    {
        /// <summary>
        /// Offsets are looked up by field name, so renaming a HrvReport field makes
        /// Marshal.OffsetOf throw at run time.
        /// </summary>
        private static int Offset(string field) => (int)Marshal.OffsetOf<HrvReport>(field);

        private static float ReadFloat(IntPtr report, string field) =>
            BitConverter.Int32BitsToSingle(Marshal.ReadInt32(report, Offset(field)));

        [Fact]
        public void AnalysisHrvFillsTheReportFromTheNormalBeats()
        {
            // 第 3 拍（400 ms）为早搏，NN = 800, 850, 780, 900, 801
            short[] rr = { 800, 850, 400, 780, 900, 801 };
            int[] beatType = { 0, 0, 1, 0, 0, 0 };
            var report = Marshal.AllocHGlobal(Marshal.SizeOf<HrvReport>());
            try
            {
                Assert.True(Melnora_CHE1.AnalysisHrv(rr, beatType, rr.Length, report));

                // 均值 4131 / 5；离差平方和 26.2² + 23.8² + 46.2² + 73.8² + 25.2² = 9468.8
                Assert.Equal(826.2f, ReadFloat(report, "mean"), 3);
                // Sample SDNN divides by n - 1 = 4, giving sqrt(2367.2) ≈ 48.65.
                Assert.Equal(Math.Sqrt(9468.8 / 4), ReadFloat(report, "sdnn"), 3);
                // 相邻差 50, -70, 120, -99：平方和 31601，超过 50 ms 的 3 个
                Assert.Equal(Math.Sqrt(31601 / 4.0), ReadFloat(report, "rmsssd"), 3);
                // The differences run over the NN list with the premature beat removed, so 850 is
                // compared directly with 780, and pNN50 is a percentage: 3 of 4 = 75.
                Assert.Equal(75f, ReadFloat(report, "pnn50"), 3);
                // 800 与 801 落在第 (800 - 200) / 7.8125 = 76.8 即 76 个区间；共 (1200 - 200) / 7.8125 = 128 个区间
                Assert.Equal(2, Marshal.ReadInt32(report, Offset("intervalStatistics") + 76 * sizeof(int)));
                Assert.Equal(128, Marshal.ReadInt32(report, Offset("intervalLength")));
            }
            finally
            {
                Marshal.FreeHGlobal(report);
            }
        }

        [Fact]
        public void AnalysisHrvRefusesFewerThanTwoNormalBeatsOrNoReport()
        {
            short[] rr = { 800, 400, 820 };
            int[] beatType = { 0, 1, 1 };
            var report = Marshal.AllocHGlobal(Marshal.SizeOf<HrvReport>());
            try
            {
                // The sentinel is written as int bits, so it changes if the refused call writes
                // mean.
                Marshal.WriteInt32(report, Offset("mean"), 12345);
                Assert.False(Melnora_CHE1.AnalysisHrv(rr, beatType, rr.Length, report));
                Assert.Equal(12345, Marshal.ReadInt32(report, Offset("mean")));
                // Three normal beats pass the count check, so the zero report pointer is the only
                // reason left for false.
                Assert.False(Melnora_CHE1.AnalysisHrv(rr, new[] { 0, 0, 0 }, rr.Length, IntPtr.Zero));
            }
            finally
            {
                Marshal.FreeHGlobal(report);
            }
        }
    }
}
