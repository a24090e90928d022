namespace DeviceCommands {

	public interface OC {

		/// <summary>
		/// Implementers must provide both a getter and a setter.
		/// </summary>
		string BB { get; set; }
	}
}
