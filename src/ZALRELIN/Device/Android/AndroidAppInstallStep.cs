/*
 * Lists four install step values: Upload, Install, Confirm, Cleanup.
 */
namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 安装步骤项
    /// </summary>
    public enum AndroidAppInstallStep
    {
        Upload,

        Install,

        Confirm,

        Cleanup
    }
}
