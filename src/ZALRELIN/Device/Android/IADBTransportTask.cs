namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// 实现可配置 "-s <设备序列号> | -d |-e" 的adb任务实现接口
    /// </summary>
    public interface IADBTransportTask
    {
        /// <summary>
        /// 设备序列号
        /// </summary>
        string DeviceSn { get; set; }
    }
}
