using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;

namespace CyveDex.Controls
{
	/// <summary>
	/// A vertical line on a Trend showing the traces' values where it stands; the user drags it with the mouse.
	/// </summary>
	public class Cursor : Part
	{
		private bool			visible;
		private Color			color;
		private CursorEndStyles	endStyle;
		private double			position;

		// Worked out by CursorCollection.Recalculate
		internal int			column;
		internal Rectangle		grabRect;
		internal Rectangle		textRect;

		public Cursor()
		{
			visible = true;
			color = Color.Black;
			endStyle = CursorEndStyles.Triangle;
			position = 0;
		}

		/// <summary>Gets or sets whether the cursor is shown</summary>
		[Category("Cursor"), Description("Gets or sets whether the cursor is shown")]
		[DefaultValue (true)]
		public bool Visible
		{
			set 
			{
				if (visible != value)
				{
					visible = value;
					OnPropertyChanged ("Visible");
				}
			}
			get {	return visible;	}
		}

		/// <summary>Gets or sets the colour of the cursor</summary>
		[Category("Cursor"), Description("Gets or sets the colour of the cursor")]
		[DefaultValue (typeof (Color), "Black")]
		public Color Color
		{
			set 
			{
				if (color != value)
				{
					color = value;
					OnPropertyChanged ("Color");
				}
			}
			get {	return color;	}
		}

		/// <summary>Gets or sets the markers drawn at the ends of the cursor</summary>
		[Category("Cursor"), Description("Gets or sets the markers drawn at the ends of the cursor")]
		[DefaultValue (CursorEndStyles.Triangle)]
		public CursorEndStyles EndStyle
		{
			set 
			{
				if (endStyle != value)
				{
					endStyle = value;
					OnPropertyChanged ("EndStyle");
				}
			}
			get {	return endStyle;	}
		}

		/// <summary>Gets or sets the position of the cursor in seconds before the newest point (0 = right edge)</summary>
		[Category("Cursor"), Description("Gets or sets the position of the cursor in seconds before the newest point (0 = right edge)")]
		[DefaultValue (0.0)]
		public double Position
		{
			set 
			{
				if (position != value)
				{
					position = value;
					OnPropertyChanged ("Position");
				}
			}
			get {	return position;	}
		}
	}

	/// <summary>
	/// The cursors of a Trend: works out where they stand, draws them and finds the one under the mouse.
	/// </summary>
	public class CursorCollection : PartCollection
	{
		private const int	MARKER_SIZE	= 5;
		internal const int	TEXT_HEIGHT	= 13;

		/// <summary>
		/// Shared by every CursorCollection and never disposed.
		/// </summary>
		private static Font	font = new Font (FontFamily.GenericSansSerif, 7.0f);
		private Rectangle	scrollRect;

		public Cursor this [int index]
		{
			get {	return (Cursor) List[index];	}
		}

		public int Add ( Cursor cursor )
		{
			return List.Add (cursor);
		}

		public void Remove ( Cursor cursor )
		{
			List.Remove (cursor);
		}

		/// <summary>Whether any cursor is visible</summary>
		public bool CursorVisible ()
		{
			foreach (Cursor cursor in List)
				if (cursor.Visible)
					return true;
			return false;
		}

		/// <summary>Works out each cursor's column, grab and text rectangles; returns the region scrolling redraws</summary>
		public Region Recalculate ( Graphics g, Rectangle scroll, int actualRange, int timePerPixel )
		{
			scrollRect = scroll;
			foreach (Cursor cursor in List)
			{
				// Position is in seconds and timePerPixel in milliseconds per column. For example,
				// Position 1 with 100 ms per pixel and scroll.Right 360 gives column 350.
				int x = scroll.Right - (int)(cursor.Position * 1000 / timePerPixel);
				// A cursor older than the visible range sticks to the left edge. Right - 1 because
				// Right is exclusive.
				x = Math.Max (scroll.Left, Math.Min (scroll.Right-1, x));
				cursor.column = x;
				// Eleven columns wide, centred on the column. It reaches MARKER_SIZE + 1 past the
				// top and bottom so the end markers can be grabbed too.
				cursor.grabRect = new Rectangle (x-MARKER_SIZE, scroll.Top-MARKER_SIZE-1, 2*MARKER_SIZE+1, scroll.Height+2*MARKER_SIZE+2);
				// Text band above the paper, on the wider side of the cursor
				if (scroll.Right - x > x - scroll.Left)
					cursor.textRect = Rectangle.FromLTRB (x+MARKER_SIZE+1, scroll.Top-TEXT_HEIGHT, scroll.Right, scroll.Top);
				else
					cursor.textRect = Rectangle.FromLTRB (scroll.Left, scroll.Top-TEXT_HEIGHT, x-MARKER_SIZE, scroll.Top);
			}
			return new Region (scroll);
		}

		/// <summary>Adds the cursors' text rectangles to r</summary>
		public Region CombineTextRegions ( Region r )
		{
			foreach (Cursor cursor in List)
				if (cursor.Visible)
					r.Union (cursor.textRect);
			return r;
		}

		/// <summary>Moves cursor index to column x; uncovered is where it and its text were</summary>
		public Region MoveCursor ( int index, Graphics g, int x, Rectangle scroll, int timePerPixel, int actualRange, out Region uncovered )
		{
			// Always assigned, even for a bad index, so callers can union it unconditionally.
			uncovered = new Region (Rectangle.Empty);
			if (index >= 0 && index < Count)
			{
				Cursor cursor = this[index];
				// The old rectangles are taken before Recalculate moves them, so the caller can
				// erase the old cursor.
				uncovered.Union (cursor.grabRect);
				uncovered.Union (cursor.textRect);
				// Inverse of the mapping in Recalculate, clamped to 0 .. actualRange. For example,
				// scroll.Right 360, x 300 and 100 ms per pixel give 6000, which is 6.0 s.
				cursor.Position = Math.Max (0, Math.Min (actualRange, (scroll.Right - x) * timePerPixel)) / 1000.0;
			}
			return Recalculate (g, scroll, actualRange, timePerPixel);
		}

		/// <summary>Index of the visible cursor whose grab rectangle holds the point, else -1</summary>
		public int PointInCursorRect ( int x, int y )
		{
			for (int i=0; i<Count; i++)
				if (this[i].Visible && this[i].grabRect.Contains (x, y))
					return i;
			return -1;
		}

		/// <summary>Draws each visible cursor with its end markers and the traces' values at its column</summary>
		public void Draw ( Graphics g, bool draw, int right, TraceCollection traces, long valueIndex, Brush back )
		{
			if (!draw)
				return;
			// All text bands are cleared before any text is drawn, so one cursor's background
			// cannot wipe another's overlapping text.
			foreach (Cursor cursor in List)
				if (cursor.Visible)
					g.FillRectangle (back, cursor.textRect);
			foreach (Cursor cursor in List)
			{
				if (!cursor.Visible)
					continue;
				Pen pen = new Pen (cursor.Color, 1);
				Brush brush = new SolidBrush (cursor.Color);
				g.DrawLine (pen, cursor.column, scrollRect.Top, cursor.column, scrollRect.Bottom-1);
				DrawMarker (g, cursor, pen, brush, scrollRect.Top, 1);
				DrawMarker (g, cursor, pen, brush, scrollRect.Bottom-1, -1);
				brush.Dispose ();
				pen.Dispose ();

				// Values of the traces where the cursor stands, in the traces' colours
				long index = valueIndex - (right - cursor.column);
				// A loop rather than one addition, so offsets longer than the buffer still wrap.
				while (index < 0)
					index += Trend.MAX_DATA_VALUES;
				string[] texts = new string [traces.Count];
				float[] widths = new float [traces.Count];
				float total = 0;
				for (int i=0; i<traces.Count; i++)
				{
					texts[i] = traces[i].values[index].ToString ("0.##");
					// MARKER_SIZE pixels of gap follow each value.
					widths[i] = g.MeasureString (texts[i], font).Width + MARKER_SIZE;
					total += widths[i];
				}
				// On the right side the texts start at the band's left edge. On the left side they
				// end at its right edge, next to the cursor.
				float x = (cursor.textRect.X > cursor.column) ? cursor.textRect.X : cursor.textRect.Right - total;
				for (int i=0; i<traces.Count; i++)
				{
					brush = new SolidBrush (traces[i].Color);
					g.DrawString (texts[i], font, brush, x, cursor.textRect.Y);
					brush.Dispose ();
					x += widths[i];
				}
			}
		}

		/// <summary>Draws the end marker at row y; direction 1 points down into the paper, -1 up</summary>
		private void DrawMarker ( Graphics g, Cursor cursor, Pen pen, Brush brush, int y, int direction )
		{
			int x = cursor.column;
			// Any other EndStyle draws no marker.
			switch (cursor.EndStyle)
			{
				case CursorEndStyles.Line:
					g.DrawLine (pen, x-MARKER_SIZE, y, x+MARKER_SIZE, y);
					break;
				case CursorEndStyles.Triangle:
					// The base lies MARKER_SIZE outside the paper and the tip on the line's end.
					// Direction flips the base above the top edge or below the bottom edge.
					g.FillPolygon (brush, new Point[] { new Point (x-MARKER_SIZE, y-direction*MARKER_SIZE), new Point (x+MARKER_SIZE, y-direction*MARKER_SIZE), new Point (x, y) });
					break;
				case CursorEndStyles.Diamond:
					g.FillPolygon (brush, new Point[] { new Point (x, y-MARKER_SIZE), new Point (x+MARKER_SIZE, y), new Point (x, y+MARKER_SIZE), new Point (x-MARKER_SIZE, y) });
					break;
			}
		}

		/// <summary>Cursors have nothing to connect</summary>
		public void Connect ()
		{
		}

		/// <summary>Cursors have nothing to connect</summary>
		public void Disconnect ()
		{
		}

		protected override void OnInsertComplete ( int index, object value )
		{
			base.OnInsertComplete (index, value);
			OnItemPropertyChanged (value, new PropertyChangedEventArgs ("Count"));	// Layout depends on the cursors
		}

		protected override void OnRemoveComplete ( int index, object value )
		{
			base.OnRemoveComplete (index, value);
			OnItemPropertyChanged (value, new PropertyChangedEventArgs ("Count"));
		}
	}
}
