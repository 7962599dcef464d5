/*
 * Internal connection steps, from disconnecting through register switching to connected.
 */
namespace Terminal.Engine
{
	internal enum States : byte
	{
		None,
		Disconnecting,
		Disconnected,
		RegisterOff,
		RegisterOn,
		Reset,
		Connecting,
		Connected
	}
}
