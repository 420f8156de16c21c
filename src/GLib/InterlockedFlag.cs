using System.Threading;

namespace GLib
{
	public class InterlockedFlag
	{
		int _Flag;

		/// <summary>
		/// True for the first call only, on any thread.
		/// </summary>
		public bool TrySetFlag()
		{
			return Interlocked.Exchange(ref _Flag, 1) == 0;
		}
	}
}
