/*
 * Defines a native-compatible heart rate variability report layout and the constants that size its
 * arrays. Sequential layout plus fixed ByValArray sizes give the struct a fixed unmanaged size, so
 * it can be marshalled to or from a native buffer such as the IntPtr that AnalysisHrv takes.
 */
using System.Runtime.InteropServices;

namespace NT.Plugins.Melnora
{
    /// <summary>
    /// 心率变异性报告
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HrvReport
    {
        /// <summary>
        /// 平均值
        /// </summary>
        private float mean;
        /// <summary>
        /// SDNN
        /// </summary>
        private float sdnn;
        /// <summary>
        /// SDANN
        /// </summary>
        private float sdann;
        /// <summary>
        /// SDNNI
        /// </summary>
        private float sdnni;
        /// <summary>
        /// RMSSD
        /// </summary>
        private float rmsssd;
        /// <summary>
        /// pNN50
        /// </summary>
        private float pnn50;
        /// <summary>
        /// 三角指数
        /// </summary>
        private float triangularIndex;
        /// <summary>
        /// 分区统计
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = HrvReportConst.HRV_RRINTERVAL_LENGTH, ArraySubType = UnmanagedType.I4)]
        private int[] intervalStatistics;
        /// <summary>
        /// 分区统计长度
        /// </summary>
        private int intervalLength;
        /// <summary>
        /// These floats sit between the two arrays in declaration order; with sequential layout the
        /// order is part of the binary format, so reordering or inserting a field shifts every
        /// later field.
        /// </summary>
        private float tp;
        private float vlf;
        private float lf;
        private float hf;
        private float lfNorm;
        private float hfNorm;
        private float ratioLHF;
        /// <summary>
        /// 频域
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = HrvReportConst.HRV_POWER_DATA_LENGTH, ArraySubType = UnmanagedType.R4)]
        private float[] powerData;
        /// <summary>
        /// 频域长度
        /// </summary>
        private int powerLength;
    }

    public class HrvReportConst
    {
        /// <summary>
        /// HRV_END evaluates to 200 + 200 × 5 = 1200; a const may refer to one declared below it,
        /// because constants are resolved regardless of their textual order.
        /// </summary>
        public const int HRV_END = HRV_START + 200 * 5;
        public const int HRV_START = 200;
        /// <summary>
        /// Evaluates to 0.0078125 × 1000 = 7.8125.
        /// </summary>
        public const double HRV_INTERVAL = 0.0078125 * 200 * 5;
        public const int HRV_POWER_DATA_LENGTH = 1000;
        public const int HRV_RRINTERVAL_LENGTH = 154;
    }

}
