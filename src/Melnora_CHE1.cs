using System;
using System.Runtime.InteropServices;

namespace NT.Plugins.Melnora
{
    /// <summary>
    /// P/Invoke entry points into NT.MelnoraECG.dll. A bool return is marshalled as a 4-byte Win32
    /// BOOL. AnalysisHrv takes a raw pointer, so the caller supplies a buffer of at least
    /// Marshal.SizeOf&lt;HrvReport&gt;() bytes and reads it back with Marshal.PtrToStructure.
    /// </summary>
    public class Melnora_CHE1
    {
        /// <summary>
        /// 设置文件保存目录
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        [DllImport("NT.MelnoraECG.dll")]
        public static extern bool SetFileStorageDir(String directory);

        /// <summary>
        /// 使用本地激活码
        /// </summary>
        /// <param name="uniquenessCode"></param>
        /// <returns></returns>
        [DllImport("NT.MelnoraECG.dll")]
        public static extern UInt32 LocalActivate(String uniquenessCode);

        /// <summary>
        /// 使用线上激活码
        /// </summary>
        /// <param name="uniquenessCode"></param>
        /// <returns></returns>
        [DllImport("NT.MelnoraECG.dll")]
        public static extern UInt32 RemoteActivate(String uniquenessCode);

        /// <summary>
        /// 心率变异性评估
        /// </summary>
        /// <param name="rrIntervalList">R-R间期</param>
        /// <param name="beatTypeList">拍类型</param>
        /// <param name="size">数据集大小</param>
        /// <param name="hrvReport">HRVReport</param>
        /// <returns></returns>
        [DllImport("NT.MelnoraECG.dll")]
        public static extern bool AnalysisHrv(Int16[] rrIntervalList, Int32[] beatTypeList, Int32 size, IntPtr hrvReport);

    }
}
