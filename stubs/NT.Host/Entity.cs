// 替代品：宿主程序的 NT.Entity 程序集，只含插件用到的成员。
using System.Collections.Generic;

namespace NT.Entity
{
    /// <summary>
    /// 动作组
    /// </summary>
    public class NTActionGroup
    {
    }

    /// <summary>
    /// 动作组集合
    /// </summary>
    public class NTActionGroupCollection : List<NTActionGroup>
    {
    }

    /// <summary>
    /// 动作信息
    /// </summary>
    public class NTActionInfo
    {
        /// <summary>
        /// 动作编码
        /// </summary>
        public string Code { get; set; }
    }
}
