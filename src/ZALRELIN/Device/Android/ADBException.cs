using Utility;

namespace ZALRELIN.Device.Android
{
    //
    // 摘要:
    //     用于描述设备通讯过程中的异常;
    public class ADBException : MobileException
    {
        //
        // 摘要:
        //     指定异常的返回值及描述;
        public ADBException(string err, int errorCode)
            : base(err, errorCode)
        {
        }
        //
        // 摘要:
        //     指定异常的描述;
        public ADBException(string err)
            : base(err)
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的Device offline异常
    public class AdbDeviceOfflineException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public AdbDeviceOfflineException()
            : base("device offline")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的设备不存在异常
    public class ADBNotExistException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public ADBNotExistException()
            : base("service not exists")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的超时异常
    public class ADBTimeOutException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public ADBTimeOutException()
            : base("command timeout")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的命令错误异常
    public class BadADBCommandException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public BadADBCommandException(string cmd)
            : base("Bad ADB Command: " + cmd)
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的离线异常
    public class DeviceOffLineException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public DeviceOffLineException()
            : base("device offline")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中连接不到指定设备的异常
    public class DeviceNotFoundException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public DeviceNotFoundException()
            : base("device not found")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的ack错误异常
    public class ADBServerNoAckException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public ADBServerNoAckException()
            : base("error: unknown host service")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的验证失败异常
    public class DeviceNeedAuthException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public DeviceNeedAuthException()
            : base("device unauthorized.")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的"远程主机强迫关闭了一个现有的连接"异常
    public class ADBErrorClosedException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public ADBErrorClosedException()
            :base("远程主机强迫关闭了一个现有的连接")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的daemon错误异常
    public class DaemonNotExistsException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public DaemonNotExistsException()
            : base("adbd不存在,手机未开启开发者模式;")
        {
        }
    }
    //
    // 摘要:
    //      用于描述设备通讯过程中的未识别命令异常
    public class UnknownCommandException : ADBException
    {
        //
        // 摘要:
        //     构造实例
        public UnknownCommandException()
            : base("未识别的交互命令")
        {
        }
    }
}
