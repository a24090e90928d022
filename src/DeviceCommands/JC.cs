namespace DeviceCommands {
	using System;

	[Flags]
	public enum JC {
		I,
		/// <summary>
		/// Z equals I (0), so HasFlag with either is true for every value.
		/// </summary>
		Z = I,
		AB
	}
}
