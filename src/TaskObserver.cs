using System;
using System.Threading.Tasks;

namespace chronicle
{
	// Observe fire-and-forget tasks so their faults are logged.
	public static class TaskObserver
	{
		/// <summary>
		/// async void so callers needn't await; the catch keeps a fault from reaching the
		/// synchronisation context.
		/// </summary>
		public static async void Observe(Task _task, string _what)
		{
			if (_task == null) return;
			try
			{
				await _task;
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogError($"{_what} failed: {e}");
			}
		}
	}
}
