namespace ZALRELIN.Device.Android
{
    /// <summary>
    /// Unknown and Default both equal 0, so a zero code has two names.
    /// </summary>
    public enum AndroidAppInstallErrorCode
    {
        Unknown = 0,
        Default = 0,
        Confirm = 1,
        DeviceOffline = 2,
        DeviceNotExists = 3,
        CanceledByUser = 4,
        AlreadyExists = 5,
        InvalidApk = 6,
        InvalidUri = 7,
        InsufficientStorage = 8,
        DuplicatePackage = 9,
        NoSharedUser = 10,
        UpdateIncompatible = 11,
        SharedUserIncompatible = 12,
        MissingSharedLibrary = 13,
        ReplaceCouldntDelete = 14,
        Dexopt = 15,
        OlderSdk = 16,
        ConflictingProvider = 17,
        NewerSdk = 18,
        TestOnly = 19,
        CpuAbiIncompatible = 20,
        FailedMissingFeature = 21,
        ContainerError = 22,
        InvalidInstallLocation = 23,
        MediaUnavailable = 24,
        InternalError = 25,
        InconsistentCertificate = 26,
        ManifestMalformed = 27,
        UnexpectedException = 28,
        NoCertificates = 29,
        PermissionDenied = 30,
        VerificationTimeout = 31
    }

    /// <summary>
    /// No member has the value 1, and shared names carry different numbers than in the install
    /// enum. For example, DeviceOffline is 2 there and 3 here.
    /// </summary>
    public enum AndroidAppUninstallErrorCode
    {
        Unknown = 0,
        Default = 0,
        Confirm = 2,
        DeviceOffline = 3,
        DeviceNotExists = 4,
        SystemAppNoRoot = 5,
        SystemAppDeleteApkFailed = 6,
        RemountBlockFailed = 7
    }
}
