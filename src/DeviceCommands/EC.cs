namespace DeviceCommands {
	/// <summary>
	/// Values run from 0 to 7 in declaration order.
	/// </summary>
	public enum EC {
		I,
		Z,
		AB,
		BB,
		CB,
		DB,
		EB,
		FB
	}
}
