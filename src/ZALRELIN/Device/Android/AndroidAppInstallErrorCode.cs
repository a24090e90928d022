/*
 * Lists app install outcome codes. Unknown and Default both equal zero, so Confirm is 1 and later
 * members count up from there; a switch cannot use Unknown and Default as separate case labels.
 */
namespace ZALRELIN.Device.Android {

	public enum AndroidAppInstallErrorCode {
		Unknown,
		Default = 0,
		Confirm,
		DeviceOffline,
		DeviceNotExists,
		CanceledByUser,
		AlreadyExists,
		InvalidApk,
		InvalidUri,
		InsufficientStorage,
		DuplicatePackage,
		NoSharedUser,
		UpdateIncompatible,
		SharedUserIncompatible,
		MissingSharedLibrary,
		ReplaceCouldntDelete,
		Dexopt,
		OlderSdk,
		ConflictingProvider,
		NewerSdk,
		TestOnly,
		CpuAbiIncompatible,
		FailedMissingFeature,
		ContainerError,
		InvalidInstallLocation,
		MediaUnavailable,
		InternalError,
		InconsistentCertificate,
		ManifestMalformed,
		UnexpectedException,
		NoCertificates,
		PermissionDenied,
		VerificationTimeout
	}
}
