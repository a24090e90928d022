namespace DeviceCommands {
	public enum HC {
		I = -1,
		Z,
		AB,
		BB
	}
}
