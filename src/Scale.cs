using System;
using System.Drawing;
using System.ComponentModel;

namespace CyveDex.Controls
{
	/// <summary>
	/// A value scale with major and minor marks, drawn beside a control's paper.
	/// </summary>
	public class Scale : Part
	{
		/// <summary>
		/// Tolerance so marks at the minimum or maximum survive rounding from repeated steps.
		/// </summary>
		private	const double	VERY_SMALL_DOUBLE	= 0.0000000001;
		private const int		MAJOR_MARK_LENGTH	= 6;
		private const int		MINOR_MARK_LENGTH	= 3;

		private int					decimalPlaces;
		private ScaleMarkPositions	majorMarks;
		private ScaleMarkPositions	minorMarks;
		private bool				enabled;
		private Color				color;
		private double				minimum;
		private double				maximum;
		private double				majorMarksStart;
		private double				majorMarksRepeat;
		private int					minorMarksDivisions;

		public Scale ( int decimalPlaces ) : this (decimalPlaces, ScaleMarkPositions.Start, ScaleMarkPositions.Start)
		{
		}

		public Scale ( int decimalPlaces, ScaleMarkPositions major, ScaleMarkPositions minor )
		{
			this.decimalPlaces = decimalPlaces;
			majorMarks = major;
			minorMarks = minor;
			enabled = true;
			color = Color.Black;
			minimum = 0;
			maximum = 100;
			majorMarksStart = 0;
			majorMarksRepeat = 20;
			minorMarksDivisions = 2;
		}

		/// <summary>Gets or sets whether the scale is shown</summary>
		[Category("Scale"), Description("Gets or sets whether the scale is shown")]
		[DefaultValue (true)]
		public bool Enabled
		{
			set 
			{
				if (enabled != value)
				{
					enabled = value;
					OnPropertyChanged ("Enabled");
				}
			}
			get {	return enabled;	}
		}

		/// <summary>Gets or sets the colour of the marks and labels</summary>
		[Category("Scale"), Description("Gets or sets the colour of the marks and labels")]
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

		/// <summary>Gets or sets the value at the bottom of the scale</summary>
		[Category("Scale"), Description("Gets or sets the value at the bottom of the scale")]
		[DefaultValue (0.0)]
		public double Minimum
		{
			set 
			{
				if (minimum != value)
				{
					minimum = value;
					OnPropertyChanged ("Minimum");
				}
			}
			get {	return minimum;	}
		}

		/// <summary>Gets or sets the value at the top of the scale</summary>
		[Category("Scale"), Description("Gets or sets the value at the top of the scale")]
		[DefaultValue (100.0)]
		public double Maximum
		{
			set 
			{
				if (maximum != value)
				{
					maximum = value;
					OnPropertyChanged ("Maximum");
				}
			}
			get {	return maximum;	}
		}

		/// <summary>Gets or sets the value of a major mark from which the others are repeated</summary>
		[Category("Scale"), Description("Gets or sets the value of a major mark from which the others are repeated")]
		[DefaultValue (0.0)]
		public double MajorMarksStart
		{
			set 
			{
				if (majorMarksStart != value)
				{
					majorMarksStart = value;
					OnPropertyChanged ("MajorMarksStart");
				}
			}
			get {	return majorMarksStart;	}
		}

		/// <summary>Gets or sets the interval between major marks</summary>
		[Category("Scale"), Description("Gets or sets the interval between major marks")]
		[DefaultValue (20.0)]
		public double MajorMarksRepeat
		{
			set 
			{
				// Zero or less would stop the walk-down and the mark loop in Draw from ever
				// ending.
				if (value <= 0)
					throw new ArgumentOutOfRangeException ("MajorMarksRepeat");
				if (majorMarksRepeat != value)
				{
					majorMarksRepeat = value;
					OnPropertyChanged ("MajorMarksRepeat");
				}
			}
			get {	return majorMarksRepeat;	}
		}

		/// <summary>Gets or sets the number of divisions (minor marks + 1) between major marks</summary>
		[Category("Scale"), Description("Gets or sets the number of divisions (minor marks + 1) between major marks")]
		[DefaultValue (2)]
		public int MinorMarksDivisions
		{
			set 
			{
				// Zero makes k % minorMarksDivisions in Draw throw. A negative step never reaches
				// the maximum.
				if (value <= 0)
					throw new ArgumentOutOfRangeException ("MinorMarksDivisions");
				if (minorMarksDivisions != value)
				{
					minorMarksDivisions = value;
					OnPropertyChanged ("MinorMarksDivisions");
				}
			}
			get {	return minorMarksDivisions;	}
		}

		/// <summary>Draws the marks and labels in r; offset shifts them along the scale in pixels</summary>
		public void Draw ( Graphics g, Rectangle r, ScaleOrientations o, Font f, double offset )
		{
			double valueRange = maximum - minimum;
			// A zero range would divide by zero when placing marks, so nothing is drawn.
			if (valueRange == 0)
				return;

			Pen pen = new Pen (color, 1);
			Brush brush = new SolidBrush (color);
			StringFormat format = new StringFormat (StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
			// Labels are aligned against the side away from the major marks.
			format.Alignment = (majorMarks == ScaleMarkPositions.Start) ? StringAlignment.Far : StringAlignment.Near;
			format.LineAlignment = StringAlignment.Center;

			// The axis is drawn on the major marks' side. Right - 1 because Right is exclusive.
			int edge = (majorMarks == ScaleMarkPositions.Start) ? r.Left : r.Right-1;
			g.DrawLine (pen, edge, r.Top, edge, r.Bottom);

			// Start at the major mark at or below the minimum, then step up by minor divisions
			double first = majorMarksStart;
			// Walks down to a major mark at or below the minimum, so k = 0 is always major and k %
			// divisions marks the majors. For example, start 0, repeat 20 and minimum -50 give
			// -60.
			while (first > minimum)
				first -= majorMarksRepeat;
			double step = majorMarksRepeat / minorMarksDivisions;
			// With the defaults, 0..100, repeat 20 and 2 divisions give a step of 10. k runs
			// 0..10, with majors at 0, 20 .. 100.
			for (int k = 0; first + k * step <= maximum + VERY_SMALL_DOUBLE; k++)
			{
				double v = first + k * step;
				// Skipped marks still advance k, so major and minor marks stay aligned.
				if (v < minimum - VERY_SMALL_DOUBLE)
					continue;
				// The minimum maps to r.Bottom and the maximum to r.Top. For example, r of 40..260
				// and v 20 of 0..100 give 260 - 44 = 216, before the offset.
				int y = (int) (r.Bottom - r.Height * (v - minimum) / valueRange + offset);
				bool major = (k % minorMarksDivisions) == 0;
				int length = major ? MAJOR_MARK_LENGTH : MINOR_MARK_LENGTH;
				int x = ((major ? majorMarks : minorMarks) == ScaleMarkPositions.Start) ? r.Left : r.Right - length;
				g.DrawLine (pen, x, y, x + length, y);
				if (major)
				{
					// Centred on the mark, leaving room for the major mark and a 1-pixel gap.
					Rectangle text = new Rectangle (r.Left, y - f.Height/2, r.Width - MAJOR_MARK_LENGTH - 1, f.Height);
					if (majorMarks == ScaleMarkPositions.Start)
						text.X += MAJOR_MARK_LENGTH + 1;
					g.DrawString (v.ToString ("F" + decimalPlaces), f, brush, text, format);
				}
			}
			format.Dispose ();
			brush.Dispose ();
			pen.Dispose ();
		}

		/// <summary>A scale has nothing to connect</summary>
		public void Connect ()
		{
		}

		/// <summary>A scale has nothing to connect</summary>
		public void Disconnect ()
		{
		}
	}
}
