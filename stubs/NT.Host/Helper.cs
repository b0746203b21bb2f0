// 替代品：宿主程序的 NT.Helper 程序集，只含插件用到的成员。
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace NT.Helper
{
    /// <summary>
    /// 读取程序集配置文件
    /// </summary>
    public class AssemblyConfigHelper
    {
        public static AssemblyConfigHelper Instance { get; } = new AssemblyConfigHelper();

        /// <summary>
        /// 读取 appSettings[key]，configFile 为 null 时读调用方程序集的 "位置.config"
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T ReadConfig<T>(string configFile, string key, Func<string, T> convert)
        {
            if (configFile == null)
            {
                configFile = Assembly.GetCallingAssembly().Location + ".config";
            }
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFile };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var setting = config.AppSettings.Settings[key];
            return setting == null ? default(T) : convert(setting.Value);
        }
    }
}
