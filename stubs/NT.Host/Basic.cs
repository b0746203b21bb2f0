// 替代品：宿主程序的 NT.Basic 程序集，只含插件用到的成员。
using System;

namespace NT.Basic
{
    /// <summary>
    /// 日志
    /// </summary>
    public interface ILogger
    {
        void WriteError(string message);
        void WriteException(Exception exception);
    }
}
