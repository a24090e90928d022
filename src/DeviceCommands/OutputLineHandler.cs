/*
 * Callback type that takes one output line and returns nothing.
 */
namespace DeviceCommands {
	internal delegate void OutputLineHandler(string line);
}
