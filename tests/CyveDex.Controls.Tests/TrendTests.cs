using System;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Xunit;

using CyveDex.Controls;
using CyveDex.Channels;

namespace CyveDex.Controls.Tests
{
	/// <summary>A channel as a program using the control would hand in</summary>
	public class TestChannel : INumericChannel
	{
		private CyveDex.Values.Double value = new CyveDex.Values.Double (0);
		public event EventHandler ValueChanged;
		public CyveDex.Values.Double Value
		{
			set {	this.value = value;	if (ValueChanged != null) ValueChanged (this, EventArgs.Empty);	}
			get {	return value;	}
		}
		public string ToolTip	{	get {	return "Test channel";	}	}
		public double Minimum	{	get {	return -50;	}	}
		public double Maximum	{	get {	return 50;	}	}
	}

	/// <summary>Each test shows a Trend on a form and looks at the screen, as a user would</summary>
	public class TrendTests : IDisposable
	{
		private Form	form;
		private Trend	trend;

		public TrendTests()
		{
			form = new Form ();
			form.StartPosition = FormStartPosition.Manual;
			form.Location = new Point (0, 0);
			form.ClientSize = new Size (400, 300);
			trend = new Trend ();
			trend.Size = form.ClientSize;
			form.Controls.Add (trend);
		}

		public void Dispose()
		{
			form.Dispose ();
		}

		private void Pump ( int milliseconds )
		{
			DateTime end = DateTime.Now.AddMilliseconds (milliseconds);
			while (DateTime.Now < end)
			{
				Application.DoEvents ();
				Thread.Sleep (5);
			}
		}

		private Bitmap Snapshot ()
		{
			Pump (100);
			Bitmap b = new Bitmap (trend.Width, trend.Height);
			Graphics g = Graphics.FromImage (b);
			g.CopyFromScreen (trend.PointToScreen (Point.Empty), Point.Empty, trend.Size);
			g.Dispose ();
			return b;
		}

		/// <summary>Shows the form and waits until the trend has drawn colour c</summary>
		private Bitmap Show ( Color c )
		{
			form.Show ();
			return WaitFor (c);
		}

		private Bitmap WaitFor ( Color c )
		{
			Bitmap b = Snapshot ();
			for (int i=0; i<100 && Count (b, c, Rows (b, 0, b.Height)) < 10; i++)
				b = Snapshot ();
			return b;
		}

		private static Rectangle Rows ( Bitmap b, int top, int bottom )
		{
			return Rectangle.FromLTRB (0, top, b.Width, bottom);
		}

		private static int Count ( Bitmap b, Color c, Rectangle r )
		{
			int n = 0;
			for (int y=Math.Max (0, r.Top); y<Math.Min (b.Height, r.Bottom); y++)
				for (int x=Math.Max (0, r.Left); x<Math.Min (b.Width, r.Right); x++)
					if (b.GetPixel (x, y).ToArgb () == c.ToArgb ())
						n++;
			return n;
		}

		/// <summary>The row holding most pixels of colour c</summary>
		private static int Row ( Bitmap b, Color c )
		{
			int best = -1, most = 0;
			for (int y=0; y<b.Height; y++)
			{
				int n = Count (b, c, new Rectangle (0, y, b.Width, 1));
				if (n > most)
				{
					most = n;
					best = y;
				}
			}
			return best;
		}

		/// <summary>The row a fraction of the way up the paper: between the time line (bottom) and the top grid line</summary>
		private static int PaperRow ( Bitmap b, double fraction )
		{
			int bottom = Row (b, Color.Black);
			int top = bottom;
			while (Count (b, Color.SteelBlue, new Rectangle (0, top-1, b.Width, 1)) > b.Width / 3 || top > bottom - 20)
				top--;
			return bottom - (int)(fraction * (bottom - top));
		}

		private void Mouse ( string method, int x, int y )
		{
			MethodInfo m = typeof (System.Windows.Forms.Control).GetMethod (method, BindingFlags.NonPublic | BindingFlags.Instance);
			m.Invoke (trend, new object[] { new MouseEventArgs (MouseButtons.Left, 1, x, y, 0) });
		}

		private static bool Same ( Bitmap a, Bitmap b )
		{
			for (int y=0; y<a.Height; y++)
				for (int x=0; x<a.Width; x++)
					if (a.GetPixel (x, y) != b.GetPixel (x, y))
						return false;
			return true;
		}

		private ArrayList names = new ArrayList ();
		private void OnPropertyChanged ( object sender, PropertyChangedEventArgs e )
		{
			names.Add (e.PropertyName);
		}

		[Fact]
		public void ShownTrendPaintsAndScrolls ()
		{
			trend.Traces = new TraceCollection (false);
			Bitmap first = Show (Color.SteelBlue);
			Color back = trend.BackColor;
			Rectangle display = new Rectangle (40, 40, 320, 220);	// border is 0.1 of the width
			Assert.Equal (ControlPaint.Dark (back).ToArgb (), first.GetPixel (1, 1).ToArgb ());			// sunken border
			Assert.Equal (ControlPaint.Light (back).ToArgb (), first.GetPixel (398, 298).ToArgb ());
			Assert.Equal (back.ToArgb (), first.GetPixel (display.X + 100, display.Y + 2).ToArgb ());
			Assert.InRange (Count (first, trend.ForeColor, Rows (first, display.Y, display.Y + 16)), 20 + 1, int.MaxValue);	// demo notice
			Assert.InRange (Count (first, Color.SteelBlue, display), 200 + 1, int.MaxValue);		// grid lines
			Assert.InRange (Count (first, Color.LightSteelBlue, display), 10 + 1, int.MaxValue);	// grid marks
			Assert.InRange (Count (first, Color.Black, new Rectangle (display.X, 100, 30, 150)), 20 + 1, int.MaxValue);			// left scale
			Assert.InRange (Count (first, Color.Black, new Rectangle (display.Right - 30, 100, 30, 150)), 20 + 1, int.MaxValue);	// right scale
			int timeLine = Row (first, Color.Black);
			Assert.InRange (Count (first, Color.Black, new Rectangle (0, timeLine, 400, 1)), 200 + 1, int.MaxValue);

			Bitmap later = Snapshot ();
			for (int i=0; i<100 && Same (first, later); i++)
				later = Snapshot ();
			Assert.False (Same (first, later));
		}

		[Fact]
		public void PropertiesRaisePropertyChangedAndRedraw ()
		{
			Show (Color.SteelBlue);
			trend.PropertyChanged += new PropertyChangedEventHandler (OnPropertyChanged);

			trend.GridColor = Color.Green;
			Assert.InRange (Count (WaitFor (Color.Green), Color.Green, trend.DisplayRectangle), 200 + 1, int.MaxValue);
			trend.GridMarkColor = Color.Orange;
			Assert.InRange (Count (WaitFor (Color.Orange), Color.Orange, trend.DisplayRectangle), 10 + 1, int.MaxValue);
			trend.GridEnabled = false;
			Bitmap b = Snapshot ();
			Assert.Equal (0, Count (b, Color.Green, trend.DisplayRectangle));
			trend.BorderStyle = BorderStyles.Raised;
			trend.BorderWidth = 10;
			b = Snapshot ();
			Assert.Equal (ControlPaint.Light (trend.BackColor).ToArgb (), b.GetPixel (1, 1).ToArgb ());
			Assert.Equal (trend.BackColor.ToArgb (), b.GetPixel (12, 150).ToArgb ());

			trend.Range = 20;
			trend.GridLineEvery = 2;
			trend.GridMarkEvery = 0.5;
			trend.GridMarksEnabled = false;
			trend.BaselinePosition = 0.5;
			trend.ScaleWidth = 40;
			trend.ScaleWidthIsPercent = true;
			trend.LeftScale.Maximum = 200;
			trend.Range = 20;
			Assert.Equal (new string[] { "GridColor", "GridMarkColor", "GridEnabled", "BorderStyle", "BorderWidth", "Range", "GridLineEvery",
				"GridMarkEvery", "GridMarksEnabled", "BaselinePosition", "ScaleWidth", "ScaleWidthIsPercent" }, names.ToArray (typeof (string)));
		}
	}
}
