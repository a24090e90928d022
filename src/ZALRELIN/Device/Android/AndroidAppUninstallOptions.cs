using System;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 卸载应用选项
    /// </summary>
    [Flags]
    public enum AndroidAppUninstallOptions
    {
        /// <summary>
        /// 空
        /// </summary>
        None = 0,

        /// <summary>
        /// 缺省
        /// </summary>
        Default = 0,

        /// <summary>
        /// 保留数据
        /// </summary>
        KeepData = 1
    }
}
