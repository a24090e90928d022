namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// adb启动结果
    /// </summary>
    public enum StartUpResult
    {
        /// <summary>
        /// 成功
        /// </summary>
        Ok,
        
        /// <summary>
        /// 出错
        /// </summary>
        Error,
        
        /// <summary>
        /// 不存在
        /// </summary>
        NotExist
    }
}
