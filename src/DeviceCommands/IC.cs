namespace DeviceCommands {
	using System;

	[Flags]
	public enum IC {
		I,
		/// <summary>
		/// Z equals I (0). AB, BB and CB are 1, 2 and 3, so AB | BB equals CB.
		/// </summary>
		Z = I,
		AB,
		BB,
		CB
	}
}
