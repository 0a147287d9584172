/*
 * Tests a Trend control by showing it on a 400 x 300 form and reading its pixels back from the
 * screen. Snapshot pumps the message loop for about 100 ms and then copies the control's screen
 * area. WaitFor and Changed repeat that until a colour appears in a region or the region differs
 * from an earlier picture. Near, Count, Extent and GridRows classify pixels as blends of a colour
 * over the Control background, which is how the tests find grid rows, trace lines and cursors.
 * TestChannel serves as a source with the fixed range -50..50, and Mouse calls the control's
 * protected mouse handlers.
 */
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
	/// <summary>A channel as a program using the control hands in</summary>
	public class TestChannel : INumericChannel
	{
		private CyveDex.Values.Double value = new CyveDex.Values.Double (0);
		public event EventHandler ValueChanged;
		public CyveDex.Values.Double Value
		{
			// The value is stored before ValueChanged is raised, so a handler that reads Value
			// sees the new number, as a connected trace does.
			set {	this.value = value;	if (ValueChanged != null) ValueChanged (this, EventArgs.Empty);	}
			get {	return value;	}
		}
		/// <summary>
		/// Only reads of Minimum are counted, so the count grows once for each time a trend reads
		/// this channel's range. FreezeStopsScrollingAndUnfreezeGoesOn uses it to see whether a
		/// trend is still updating.
		/// </summary>
		public int Reads;		// How often the range has been read
		public string ToolTip	{	get {	return "Test channel";	}	}
		public double Minimum	{	get {	Reads++;	return -50;	}	}
		public double Maximum	{	get {	return 50;	}	}
	}

	/// <summary>Each test shows a 400 x 300 Trend on a form and looks at the screen, as a user would</summary>
	public class TrendTests : IDisposable
	{
		/// <summary>
		/// A 400 px width gives a 40 px border, applied on every side: 40 + 320 = 360 = 400 - 40,
		/// and 40 + 220 = 260 = 300 - 40.
		/// </summary>
		private static Rectangle	display = new Rectangle (40, 40, 320, 220);	// Default border is 0.1 of the width
		private Form				form;
		private Trend				trend;
		/// <summary>
		/// Property names are added in the order PropertyChanged raised them, which
		/// PropertiesRaisePropertyChangedAndRedraw compares against a list.
		/// </summary>
		private ArrayList			names = new ArrayList ();

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own form and trend.
		/// The manual position at (0,0) keeps the control at a known place on screen for
		/// CopyFromScreen.
		/// </summary>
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

		private Bitmap Snapshot ()
		{
			// Pumping messages lets pending paints and timer ticks run before the capture.
			// CopyFromScreen reads the real screen, so the form must be shown and not covered.
			DateTime end = DateTime.Now.AddMilliseconds (100);
			while (DateTime.Now < end)
			{
				Application.DoEvents ();
				Thread.Sleep (5);
			}
			Bitmap b = new Bitmap (trend.Width, trend.Height);
			Graphics g = Graphics.FromImage (b);
			g.CopyFromScreen (trend.PointToScreen (Point.Empty), Point.Empty, trend.Size);
			g.Dispose ();
			return b;
		}

		/// <summary>Shows the form and waits until the trend has drawn its grid</summary>
		private Bitmap Show ()
		{
			form.Show ();
			return WaitFor (Color.SteelBlue, display);
		}

		/// <summary>Snapshots until r holds some pixels of colour c</summary>
		private Bitmap WaitFor ( Color c, Rectangle r )
		{
			// At most 101 snapshots of at least 100 ms each, roughly ten seconds in all. The last
			// bitmap is returned even if the colour never showed, and the caller's assertion then
			// fails.
			Bitmap b = Snapshot ();
			for (int i=0; i<100 && Count (b, c, r) < 10; i++)
				b = Snapshot ();
			return b;
		}

		/// <summary>Snapshots until r looks other than in before</summary>
		private Bitmap Changed ( Bitmap before, Rectangle r )
		{
			// The same bounded retry as WaitFor, stopping at the first snapshot that differs
			// anywhere in r.
			Bitmap b = Snapshot ();
			for (int i=0; i<100 && Same (before, b, r); i++)
				b = Snapshot ();
			return b;
		}

		/// <summary>
		/// Unlike Count, this does not clip r, so r must lie inside both bitmaps or GetPixel
		/// throws.
		/// </summary>
		private static bool Same ( Bitmap a, Bitmap b, Rectangle r )
		{
			for (int y=r.Top; y<r.Bottom; y++)
				for (int x=r.Left; x<r.Right; x++)
					if (a.GetPixel (x, y) != b.GetPixel (x, y))
						return false;
			return true;
		}

		/// <summary>Whether a is colour c drawn at least half opaque over the background (text is antialiased)</summary>
		private static bool Near ( Color a, Color c )
		{
			// Pixel a is taken as c blended over the background by a factor t. The channel where c
			// differs most from the background gives t, and the other channels must agree within
			// 30. For example, d = (-170,-110,-60) and e = (-85,-55,-30) give k = 0 and t = 0.5,
			// with no residual, so the pixel matches. If c equals the background, t is 1 and any
			// pixel within 30 of the background matches.
			Color back = SystemColors.Control;
			int[] d = { c.R - back.R, c.G - back.G, c.B - back.B };
			int[] e = { a.R - back.R, a.G - back.G, a.B - back.B };
			int k = 0;
			for (int i=1; i<3; i++)
				if (Math.Abs (d[i]) > Math.Abs (d[k]))
					k = i;
			double t = (d[k] == 0) ? 1 : e[k] / (double) d[k];
			for (int i=0; i<3; i++)
				if (Math.Abs (e[i] - t * d[i]) > 30)
					return false;
			// Antialiased edges at least half covered count, and the upper bound of 1.1 allows a
			// slight overshoot.
			return t >= 0.5 && t <= 1.1;
		}

		private static int Count ( Bitmap b, Color c, Rectangle r )
		{
			int n = 0;
			// r is clipped to the bitmap, so bands that start at row -1 or run past an edge are
			// safe here.
			for (int y=Math.Max (0, r.Top); y<Math.Min (b.Height, r.Bottom); y++)
				for (int x=Math.Max (0, r.Left); x<Math.Min (b.Width, r.Right); x++)
					if (Near (b.GetPixel (x, y), c))
						n++;
			return n;
		}

		/// <summary>Bounding box of the pixels of colour c in r</summary>
		private static Rectangle Extent ( Bitmap b, Color c, Rectangle r )
		{
			// If no pixel matches, Rectangle.Empty comes back, and its Left is 0.
			Rectangle e = Rectangle.Empty;
			for (int y=r.Top; y<r.Bottom; y++)
				for (int x=r.Left; x<r.Right; x++)
					if (Near (b.GetPixel (x, y), c))
						e = e.IsEmpty ? new Rectangle (x, y, 1, 1) : Rectangle.Union (e, new Rectangle (x, y, 1, 1));
			return e;
		}

		/// <summary>The rows of the horizontal grid lines, from the top (the scale's maximum) down</summary>
		private static int[] GridRows ( Bitmap b )
		{
			// A row counts as a grid line when more than a third of the width, over 133 of 400 px,
			// is SteelBlue. Short grid marks fall below that, and rows come out from top to
			// bottom.
			ArrayList rows = new ArrayList ();
			for (int y=0; y<b.Height; y++)
				if (Count (b, Color.SteelBlue, new Rectangle (0, y, b.Width, 1)) > b.Width / 3)
					rows.Add (y);
			return (int[]) rows.ToArray (typeof (int));
		}

		/// <summary>Three rows about row y</summary>
		private static Rectangle Band ( int y )
		{
			// Callers pass grid[i] + 1, so the band covers the grid row and the two rows below it.
			return new Rectangle (0, y-1, 400, 3);
		}

		private void Mouse ( string method, int x, int y )
		{
			// The handler is looked up on Control by name. Invoking it through MethodInfo
			// dispatches virtually, so Trend's override runs, with the left button, one click and
			// no wheel delta.
			MethodInfo m = typeof (System.Windows.Forms.Control).GetMethod (method, BindingFlags.NonPublic | BindingFlags.Instance);
			m.Invoke (trend, new object[] { new MouseEventArgs (MouseButtons.Left, 1, x, y, 0) });
		}

		private Trace AddTrace ( Color color, TraceRangeSources rangeSource, double value )
		{
			Trace trace = new Trace ();
			trace.Color = color;
			trace.RangeSource = rangeSource;
			trace.Value = new CyveDex.Values.Double (value);
			trend.Traces.Add (trace);
			return trace;
		}

		private void OnPropertyChanged ( object sender, PropertyChangedEventArgs e )
		{
			names.Add (e.PropertyName);
		}

		/// <summary>
		/// Small named methods let Assert.Throws take a plain Action delegate.
		/// </summary>
		private static void ValidateTrend ()
		{
			LicenseManager.Validate (typeof (Trend));
		}

		private void ZeroMajorMarksRepeat ()
		{
			trend.LeftScale.MajorMarksRepeat = 0;
		}

		private void NegativeMinorMarksDivisions ()
		{
			trend.LeftScale.MinorMarksDivisions = -1;
		}

		[Fact]
		public void ShownTrendPaintsAndScrolls ()
		{
			trend.Traces = new TraceCollection (false);
			Bitmap first = Show ();
			Color back = trend.BackColor;
			// The sunken border is dark at the top left (1,1) and light at the bottom right
			// (398,298).
			Assert.Equal (ControlPaint.Dark (back).ToArgb (), first.GetPixel (1, 1).ToArgb ());			// sunken border
			Assert.Equal (ControlPaint.Light (back).ToArgb (), first.GetPixel (398, 298).ToArgb ());
			Assert.Equal (back.ToArgb (), first.GetPixel (display.X + 100, display.Y + 2).ToArgb ());
			Assert.InRange (Count (first, trend.ForeColor, new Rectangle (display.X, display.Y, 200, 16)), 20, 2000);	// demo notice
			Assert.InRange (Count (first, Color.SteelBlue, display), 200, 20000);		// grid lines
			Assert.InRange (Count (first, Color.LightSteelBlue, display), 10, 200);	// grid marks
			Assert.InRange (Count (first, Color.Black, new Rectangle (display.X, 100, 30, 150)), 20, 2000);			// left scale
			Assert.InRange (Count (first, Color.Black, new Rectangle (display.Right - 30, 100, 30, 150)), 20, 2000);	// right scale
			int[] grid = GridRows (first);
			// The time line sits one grid step below the last grid row. Its band must hold 200 to
			// 400 black pixels.
			Assert.InRange (Count (first, Color.Black, Band (grid[grid.Length-1] + (grid[1] - grid[0]))), 200, 400);	// time line at 0

			// Scrolling alone must change the display area without any new value.
			Assert.False (Same (first, Changed (first, display), display));
		}

		[Fact]
		public void PropertiesRaisePropertyChangedAndRedraw ()
		{
			Show ();
			trend.PropertyChanged += new PropertyChangedEventHandler (OnPropertyChanged);
			trend.GridColor = Color.Green;
			Assert.InRange (Count (WaitFor (Color.Green, display), Color.Green, display), 200, 20000);
			trend.GridMarkColor = Color.Orange;
			Assert.InRange (Count (WaitFor (Color.Orange, display), Color.Orange, display), 10, 200);
			trend.GridEnabled = false;
			// Snapshot already waits 100 ms, so the redraw without a grid has happened by the time
			// it returns.
			Assert.Equal (0, Count (Snapshot (), Color.Green, display));
			trend.BorderStyle = BorderStyles.Raised;
			trend.BorderWidth = 10;
			Bitmap b = Snapshot ();
			Assert.Equal (ControlPaint.Light (trend.BackColor).ToArgb (), b.GetPixel (1, 1).ToArgb ());
			// The pixel at x = 12 lies just inside the 10 px raised border and must show the
			// background.
			Assert.Equal (trend.BackColor.ToArgb (), b.GetPixel (12, 150).ToArgb ());

			trend.Range = 20;
			trend.GridLineEvery = 2;
			trend.GridMarkEvery = 0.5;
			trend.GridMarksEnabled = false;
			trend.BaselinePosition = 0.5;
			trend.ScaleWidth = 40;
			trend.ScaleWidthIsPercent = true;
			trend.Range = 20;
			// Range is set twice but appears once in the list, and 13 assignments give 12 names.
			// Setting a property to its current value must raise nothing.
			Assert.Equal (new string[] { "GridColor", "GridMarkColor", "GridEnabled", "BorderStyle", "BorderWidth", "Range", "GridLineEvery",
				"GridMarkEvery", "GridMarksEnabled", "BaselinePosition", "ScaleWidth", "ScaleWidthIsPercent" }, names.ToArray (typeof (string)));
		}

		[Fact]
		public void FreezeStopsScrollingAndUnfreezeGoesOn ()
		{
			TestChannel channel = new TestChannel ();
			trend.Traces[0].RangeSource = TraceRangeSources.Source;
			trend.Traces[0].SourceChannel = channel;
			Show ();
			trend.Freeze = true;
			Bitmap frozen = Snapshot ();
			// The frozen picture must stay the same after half a second.
			Thread.Sleep (500);
			Assert.True (Same (frozen, Snapshot (), display));
			trend.Freeze = false;
			Assert.False (Same (frozen, Changed (frozen, display), display));

			// Once its form is closed, the trend is updated no more; another goes on
			Trend other = new Trend ();
			TestChannel otherChannel = new TestChannel ();
			other.Traces[0].RangeSource = TraceRangeSources.Source;
			other.Traces[0].SourceChannel = otherChannel;
			form.Close ();
			// other is on no form, yet its channel is read. The test waits for its first read and
			// then for three more, and during that time the closed trend's channel count must not
			// move.
			int start = otherChannel.Reads;
			for (int i=0; i<500 && otherChannel.Reads == start; i++)
				Thread.Sleep (10);
			int reads = channel.Reads;
			for (int i=0; i<500 && otherChannel.Reads < start + 3; i++)
				Thread.Sleep (10);
			Assert.Equal (reads, channel.Reads);
			other.Dispose ();
		}

		[Fact]
		public void ScalesDrawMarksLevelWithGridAndFollowTheirRange ()
		{
			int[] grid = GridRows (Show ());
			// With the left scale 0..100 and major marks every 20, the rows are 100, 80, 60, 40
			// and 20. Raising Maximum to 200 gives ten rows, 200 down to 20.
			Assert.Equal (5, grid.Length);		// 100 .. 20; 0 lies under the time line
			foreach (int row in grid)
			{
				Assert.Equal (Color.Black.ToArgb (), Snapshot ().GetPixel (display.X + 2, row).ToArgb ());		// left major mark
				Assert.Equal (Color.Black.ToArgb (), Snapshot ().GetPixel (display.Right - 3, row).ToArgb ());	// right major mark
			}
			int left = Extent (Snapshot (), Color.SteelBlue, Band (grid[0])).Left;

			trend.LeftScale.Maximum = 200;
			Assert.Equal (10, GridRows (Changed (Snapshot (), display)).Length);
			trend.LeftScale.Enabled = false;		// grid follows the right scale, paper widens
			Bitmap b = Changed (Snapshot (), display);
			Assert.Equal (5, GridRows (b).Length);
			// With the left scale off, the top grid line must start more than 20 px further left.
			Assert.True (Extent (b, Color.SteelBlue, Band (grid[0])).Left < left - 20);

			// Marks that never step up would hang the drawing
			Assert.Throws<ArgumentOutOfRangeException> (new Action (ZeroMajorMarksRepeat));
			Assert.Throws<ArgumentOutOfRangeException> (new Action (NegativeMinorMarksDivisions));
		}

		[Fact]
		public void TraceValuesAreRecordedAndScrollLeft ()
		{
			Trace trace = trend.Traces[0];
			trace.Value = new CyveDex.Values.Double (80);
			int[] grid = GridRows (Show ());
			// On the left scale 0..100, the value 80 lies on grid[1] and 20 on grid[4].
			WaitFor (Color.Red, Band (grid[1] + 1));
			trace.Value = new CyveDex.Values.Double (20);
			Bitmap b = WaitFor (Color.Red, Band (grid[4] + 1));
			// The last 5 columns of the top grid line, over the full height, hold the newest
			// samples.
			Rectangle newest = new Rectangle (Extent (b, Color.SteelBlue, Band (grid[0])).Right - 5, 0, 5, 300);	// paper's right edge
			Assert.InRange (Count (b, Color.Red, Band (grid[1] + 1)), 3, 400);		// 80 has scrolled left
			Assert.Equal (0, Count (b, Color.Red, Rectangle.Intersect (newest, Band (grid[1] + 1))));
			Assert.InRange (Count (b, Color.Red, Rectangle.Intersect (newest, Band (grid[4] + 1))), 3, 15);
		}

		[Fact]
		public void EachRangeSourceMapsValuesThroughItsOwnRange ()
		{
			trend.RightScale.Maximum = 10;
			// Each trace maps its value to a fraction of its own range: red 20/100 = 0.2 lands on
			// grid[4] and blue 4/10 = 0.4 on grid[3]. Green 120/200 = 0.6 lands on grid[2], and
			// magenta (30+50)/100 = 0.8 on grid[1].
			trend.Traces[0].Value = new CyveDex.Values.Double (20);						// LeftScale 0..100
			AddTrace (Color.Blue, TraceRangeSources.RightScale, 4);						// 0..10
			AddTrace (Color.Green, TraceRangeSources.Self, 120).Maximum = 200;			// 0..200
			AddTrace (Color.Magenta, TraceRangeSources.Source, 30).SourceChannel = new TestChannel ();	// -50..50
			int[] grid = GridRows (Show ());
			Bitmap b = WaitFor (Color.Magenta, Band (grid[1] + 1));
			b = WaitFor (Color.Green, Band (grid[2] + 1));
			Assert.InRange (Count (b, Color.Magenta, Band (grid[1] + 1)), 5, 400);	// 0.8
			Assert.InRange (Count (b, Color.Green, Band (grid[2] + 1)), 5, 400);		// 0.6
			Assert.InRange (Count (b, Color.Blue, Band (grid[3] + 1)), 5, 400);		// 0.4
			Assert.InRange (Count (b, Color.Red, Band (grid[4] + 1)), 5, 400);		// 0.2
		}

		[Fact]
		public void SourceChannelGivesFormatAndFlowsWhileConnected ()
		{
			TestChannel channel = new TestChannel ();
			Trace trace = trend.Traces[0];
			trace.SourceChannel = channel;
			// Assigning a channel to trace 0 carries its tooltip and its range into the trend and
			// both scales.
			Assert.Equal ("Test channel", trend.ToolTipText);
			Assert.Equal (-50, trend.LeftScale.Minimum);
			Assert.Equal (50, trend.RightScale.Maximum);

			channel.Value = new CyveDex.Values.Double (7);
			// The trace follows the channel only between Connect and Disconnect, and changes made
			// outside that span are not taken up.
			Assert.Equal (0, trace.Value.Value);
			trend.Connect ();
			Assert.Equal (7, trace.Value.Value);
			channel.Value = new CyveDex.Values.Double (9);
			Assert.Equal (9, trace.Value.Value);
			trend.Disconnect ();
			channel.Value = new CyveDex.Values.Double (11);
			Assert.Equal (9, trace.Value.Value);
		}

		[Fact]
		public void DraggingInSideMarginSetsEnabledTrace ()
		{
			TestChannel channel = new TestChannel ();
			Trace trace = trend.Traces[0];
			trace.SourceChannel = channel;			// scales now -50..50
			Show ();
			// Three pixels inside the display's left edge lies in the scale margin. Dragging from
			// there to the top or bottom sets the scale's maximum or minimum on the trace and
			// writes it to the channel.
			int x = display.Left + 3;
			int middle = display.Top + display.Height / 2;
			Mouse ("OnMouseDown", x, middle);
			Mouse ("OnMouseMove", x, display.Top);
			Assert.Equal (50, trace.Value.Value);
			Assert.Equal (50, channel.Value.Value);
			Mouse ("OnMouseMove", x, display.Bottom);
			Mouse ("OnMouseUp", x, display.Bottom);
			Assert.Equal (-50, trace.Value.Value);

			// With AutoReturn, a press sets a value other than 5, and releasing the button returns
			// the trace to DefaultValue.
			trace.AutoReturn = true;
			trace.DefaultValue = 5;
			Mouse ("OnMouseDown", display.Right - 3, middle);
			Assert.NotEqual (5, trace.Value.Value);
			Mouse ("OnMouseUp", display.Right - 3, middle);
			Assert.Equal (5, trace.Value.Value);

			// With EnabledTrace at -1, a press in the margin must leave the value unchanged.
			trend.EnabledTrace = -1;
			Mouse ("OnMouseDown", x, middle);
			Assert.Equal (5, trace.Value.Value);
		}

		[Fact]
		public void CursorShowsValuesAndIsDraggedWithTheMouse ()
		{
			CyveDex.Controls.Cursor cursor = new CyveDex.Controls.Cursor ();
			cursor.Color = Color.Magenta;
			cursor.Position = 1;
			trend.Cursors.Add (cursor);
			trend.Traces[0].Value = new CyveDex.Values.Double (60);
			Bitmap b = Show ();
			int[] grid = GridRows (b);
			// The text strip runs from 13 px above the top grid row to 1 px above it, where the
			// cursor shows the trace's value in red.
			Rectangle text = Rectangle.FromLTRB (0, grid[0] - 13, 400, grid[0] - 1);
			Assert.InRange (Count (b, Color.Red, text), 5, 500);			// the trace's value, in its colour
			Assert.InRange (Count (Changed (b, text), Color.Red, text), 5, 500);		// the value follows the data

			Rectangle paper = Rectangle.FromLTRB (0, grid[0] + 6, 400, grid[4]);
			int column = Extent (b, Color.Magenta, paper).Left;
			Assert.Equal (1, Extent (b, Color.Magenta, paper).Width);
			// Dragging the one-pixel cursor column 60 px left must redraw it within 1 px of the
			// new place, clear it from 30 px around the old one and increase Position.
			Mouse ("OnMouseDown", column, grid[2]);
			Mouse ("OnMouseMove", column - 60, grid[2]);
			b = Changed (b, paper);			// the move is drawn while the button is down
			Mouse ("OnMouseUp", column - 60, grid[2]);
			Assert.True (cursor.Position > 1);
			Assert.InRange (Extent (b, Color.Magenta, paper).Left, column - 61, column - 59);
			Assert.Equal (0, Count (b, Color.Magenta, new Rectangle (column - 30, 0, 60, 300)));
		}

		[Fact]
		public void RunTimeLicenceCheckFindsNoKey ()
		{
			// LicenseManager.Validate is expected to throw LicenseException for Trend when the
			// test runs.
			Assert.Throws<LicenseException> (new Action (ValidateTrend));
		}
	}
}
