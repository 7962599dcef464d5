/*
 * Renames a thread only while it still has the pool-worker name.
 */
using System.Threading;

namespace WatchDog
{
	internal static class Extensions
	{
		public static void SetName(this Thread thread, string newName)
		{
			if (thread.Name == "Thread Pool Worker")
				thread.Name = newName;
		}
	}
}
