using System;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 卸载安装等选项
    /// </summary>
    [Flags]
    public enum AndroidAppInstallOptions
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
        /// 覆盖
        /// </summary>
        Overwrite = 1,

        /// <summary>
        /// 允许回退
        /// </summary>
        AllowDowngrade = 2,

        /// <summary>
        /// 强制覆盖
        /// </summary>
        ForceOverwrite = 3
    }
}
