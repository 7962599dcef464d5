/*
 * Forwards trace text and parameters to Process subscribers; with none attached, the call does
 * nothing.
 */
using System;

namespace Terminal.Engine
{
	public static class TraceEvent
	{
		public static event Action<string, object[]> Process;

		public static void SendProcess(string text, params object[] parameters)
		{
			if (TraceEvent.Process != null)
			{
				TraceEvent.Process(text, parameters);
			}
		}
	}
}
