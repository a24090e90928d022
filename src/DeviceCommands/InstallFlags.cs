namespace DeviceCommands {
	using System;

	[Flags]
	public enum InstallFlags {
		None,
		/// <summary>
		/// Default equals None (0). Replace, AllowDowngrade and ReplaceAndDowngrade are 1, 2 and 3,
		/// so Replace | AllowDowngrade equals ReplaceAndDowngrade.
		/// </summary>
		Default = None,
		Replace,
		AllowDowngrade,
		ReplaceAndDowngrade
	}
}
