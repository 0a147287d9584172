using System;
using System.Threading;

namespace CyveDex
{
	/// <summary>
	/// Asks the named object of a container (e.g. a control on the same form); answers the object or null.
	/// </summary>
	public delegate object ObjectSearchEventHandler ( object sender, string name );

	/// <summary>
	/// One background thread that raises UpdateEvent every interval milliseconds for all its subscribers.
	/// </summary>
	public class EventPool
	{
		public delegate void UpdateEventHandler ();

		/// <summary>Raised on the pool's thread every interval milliseconds</summary>
		public event UpdateEventHandler UpdateEvent;

		private int		interval;
		private Thread	thread;

		public EventPool ( int interval )
		{
			this.interval = interval;
			thread = new Thread (new ThreadStart (Run));
			thread.IsBackground = true;
			thread.Start ();
		}

		private void Run ()
		{
			while (true)
			{
				Thread.Sleep (interval);
				UpdateEventHandler handler = UpdateEvent;
				if (handler != null)
					handler ();
			}
		}
	}
}
