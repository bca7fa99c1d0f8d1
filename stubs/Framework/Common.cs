// Stand-in for the engineering system's framework: the host's message box enums and its timer.
namespace Siemens.Welrator.Hmi.Utah.Common
{
	public enum MessageBoxButtons
	{
		OKCancel = 1
	}

	public enum MessageBoxIcons
	{
		Question = 0x20
	}

	public class UtahTimer
	{
		private readonly System.Timers.Timer timer = new System.Timers.Timer { AutoReset = true };

		public UtahTimer()
		{
			timer.Elapsed += (sender, e) => Tick?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler Tick;

		public bool Enabled
		{
			get { return timer.Enabled; }
			set { timer.Enabled = value; }
		}

		public int Interval
		{
			get { return (int)timer.Interval; }
			set { timer.Interval = value; }
		}

		public void Start()
		{
			timer.Start();
		}

		public void Stop()
		{
			timer.Stop();
		}
	}
}
