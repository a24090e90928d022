namespace DeviceCommands {
	using System;

	[Flags]
	public enum SendSyncRequestSubCommand {
		WriteLine,
		/// <summary>
		/// DataTransfer equals WriteLine (0), so HasFlag with either is true for every value.
		/// </summary>
		DataTransfer = WriteLine,
		LineTransmit
	}
}
