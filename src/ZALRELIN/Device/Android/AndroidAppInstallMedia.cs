using System;

namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 安装或移动盘符位置枚举
    /// </summary>
    public enum AndroidAppInstallMedia
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// 自动
        /// </summary>
        Auto = 0,

        /// <summary>
        /// 内存
        /// </summary>
        Memory = 1,

        /// <summary>
        /// SD存储器
        /// </summary>
        SD = 2
    }
}
