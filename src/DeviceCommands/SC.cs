namespace DeviceCommands {

	public enum SC {
		I,
		Z,
		AB,
		BB,
		CB,
		DB
	}
}
