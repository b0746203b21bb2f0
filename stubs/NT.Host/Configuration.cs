// 替代品：宿主程序的 NT.Configuration 程序集，只含插件用到的成员。
namespace NT.Configuration
{
    /// <summary>
    /// 宿主程序设置
    /// </summary>
    public class NTAppSetting
    {
        /// <summary>
        /// 结果文件根目录
        /// </summary>
        public string ResultFilesRootPath { get; set; }
    }

    public static class NTAppConfig
    {
        /// <summary>
        /// 结果文件根目录
        /// </summary>
        public static string GetAppResultFilesRootPath(NTAppSetting appSetting)
        {
            return appSetting?.ResultFilesRootPath;
        }
    }
}
