/*
 * Builds a Trend with two traces, each fed by one of this program's channels, plus a cursor, then
 * drives both channels from a Windows Forms timer. On each tick the form sets new values on both
 * channels, and each channel raises ValueChanged so that the traces connected to it pick up the
 * value. The source channels are set before trend.Connect, because Trace.Connect only subscribes
 * when a trace already has a source channel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using CyveDex.Controls;
using CyveDex.Channels;

namespace TrendExample
{
	/// <summary>
	/// A channel of this program's own; the form changes its value on a timer.
	/// </summary>
	public class ExampleChannel : INumericChannel
	{
		private CyveDex.Values.Double	value = new CyveDex.Values.Double (0);
		private string					toolTip;
		private double					minimum;
		private double					maximum;

		public event EventHandler ValueChanged;

		public ExampleChannel ( string toolTip, double minimum, double maximum )
		{
			this.toolTip = toolTip;
			this.minimum = minimum;
			this.maximum = maximum;
		}

		public CyveDex.Values.Double Value
		{
			set
			{
				// ValueChanged is raised on every set, even when the number is unchanged.
				this.value = value;
				if (ValueChanged != null)
					ValueChanged (this, EventArgs.Empty);
			}
			get {	return value;	}
		}

		public string ToolTip	{	get {	return toolTip;	}	}
		public double Minimum	{	get {	return minimum;	}	}
		public double Maximum	{	get {	return maximum;	}	}
	}

	/// <summary>
	/// A Trend with two traces fed by channels, a cursor, and trace 0 enabled for dragging.
	/// </summary>
	public class MainForm : Form
	{
		private Trend			trend = new Trend ();
		private ExampleChannel	wave = new ExampleChannel ("Wave", -100, 100);
		private ExampleChannel	ramp = new ExampleChannel ("Ramp", 0, 50);
		private Timer			timer = new Timer ();
		private int				tick;

		public MainForm()
		{
			Text = "CyveDex Trend example";
			ClientSize = new Size (640, 320);
			trend.Dock = DockStyle.Fill;
			trend.BorderWidth = 4;
			trend.Traces[0].SourceChannel = wave;
			Trace second = new Trace ();
			second.Color = Color.Blue;
			// This trace is plotted against the right scale's range, not the ramp channel's 0..50.
			second.RangeSource = TraceRangeSources.RightScale;
			trend.Traces.Add (second);
			second.SourceChannel = ramp;
			CyveDex.Controls.Cursor cursor = new CyveDex.Controls.Cursor ();
			cursor.Position = 3;
			trend.Cursors.Add (cursor);
			Controls.Add (trend);
			trend.Connect ();

			timer.Interval = 100;
			timer.Tick += new EventHandler (OnTick);
			timer.Start ();
		}

		private void OnTick ( object sender, EventArgs e )
		{
			tick++;
			// The wave repeats about every 63 ticks, which is roughly 6.3 s at 100 ms per tick,
			// and it stays within ±80 of the -100..100 range.
			wave.Value = new CyveDex.Values.Double (80 * Math.Sin (tick / 10.0));
			// Counts 0..49 and then wraps, so the ramp restarts every 5 s.
			ramp.Value = new CyveDex.Values.Double (tick % 50);
		}

		[STAThread]
		public static void Main()
		{
			Application.Run (new MainForm ());
		}
	}
}
