using System;
using System.Threading;

namespace PELTELOR.ElreVia.ObjectManager
{
	/// <summary>
	/// A reentrant critical section that keeps a project save from interleaving with changes to the
	/// objects. Enter and Leave must be paired; Xaction pairs them through Dispose.
	/// </summary>
	internal static class SaveCritical
	{
		private static readonly object s_lock = new object();

		internal static void Enter()
		{
			Monitor.Enter(s_lock);
		}

		internal static void Leave()
		{
			Monitor.Exit(s_lock);
		}

		internal static IDisposable Xaction()
		{
			Enter();
			return new Section();
		}

		private class Section : IDisposable
		{
			private bool _bLeft;

			public void Dispose()
			{
				if (!_bLeft)
				{
					_bLeft = true;
					Leave();
				}
			}
		}
	}
}
