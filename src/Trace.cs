using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;

using CyveDex.Channels;

namespace CyveDex.Controls
{
	/// <summary>
	/// A line on a Trend: its value, optionally taken from and written to a source channel, recorded each pixel-time.
	/// </summary>
	public class Trace : Part
	{
		private Color					color;
		private double					minimum;
		private double					maximum;
		private TraceRangeSources		rangeSource;
		private double					defaultValue;
		private bool					autoReturn;
		private CyveDex.Values.Double	value;
		private IChannel				sourceChannel;
		private IChannel				connectedChannel;	// Channel whose ValueChanged we subscribe to

		// Plot buffers: y pixel and value of each recorded point
		internal int[]		points;
		internal double[]	values;

		public Trace()
		{
			color = Color.Red;
			minimum = 0;
			maximum = 100;
			rangeSource = TraceRangeSources.LeftScale;
			defaultValue = 0;
			autoReturn = false;
			value = new CyveDex.Values.Double (defaultValue);
			points = new int [Trend.MAX_DATA_VALUES];
			values = new double [Trend.MAX_DATA_VALUES];
		}

		/// <summary>Gets or sets the colour of the line</summary>
		[Category("Trace"), Description("Gets or sets the colour of the line")]
		[DefaultValue (typeof (Color), "Red")]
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

		/// <summary>Gets or sets the bottom of the trace's own range</summary>
		[Category("Trace"), Description("Gets or sets the bottom of the trace's own range")]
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

		/// <summary>Gets or sets the top of the trace's own range</summary>
		[Category("Trace"), Description("Gets or sets the top of the trace's own range")]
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

		/// <summary>Gets or sets where the range used to plot values comes from</summary>
		[Category("Trace"), Description("Gets or sets where the range used to plot values comes from")]
		[DefaultValue (TraceRangeSources.LeftScale)]
		public TraceRangeSources RangeSource
		{
			set 
			{
				if (rangeSource != value)
				{
					rangeSource = value;
					OnPropertyChanged ("RangeSource");
				}
			}
			get {	return rangeSource;	}
		}

		/// <summary>Gets or sets the value an AutoReturn trace goes back to when released</summary>
		[Category("Trace"), Description("Gets or sets the value an AutoReturn trace goes back to when released")]
		[DefaultValue (0.0)]
		public double DefaultValue
		{
			set 
			{
				if (defaultValue != value)
				{
					defaultValue = value;
					OnPropertyChanged ("DefaultValue");
				}
			}
			get {	return defaultValue;	}
		}

		/// <summary>Gets or sets whether the value goes back to DefaultValue when the mouse is released</summary>
		[Category("Trace"), Description("Gets or sets whether the value goes back to DefaultValue when the mouse is released")]
		[DefaultValue (false)]
		public bool AutoReturn
		{
			set 
			{
				if (autoReturn != value)
				{
					autoReturn = value;
					OnPropertyChanged ("AutoReturn");
				}
			}
			get {	return autoReturn;	}
		}

		/// <summary>Gets or sets the current value; a value set is written to the source channel</summary>
		[Browsable (false), DesignerSerializationVisibility (DesignerSerializationVisibility.Hidden)]
		public CyveDex.Values.Double Value
		{
			set 
			{
				if (this.value.Value != value.Value)
				{
					this.value = value;
					if (sourceChannel != null)
						sourceChannel.Value = value;
					OnPropertyChanged ("Value");
				}
			}
			get {	return value;	}
		}

		/// <summary>Gets or sets the channel the trace takes its values from</summary>
		[Category("Trace"), Description("Gets or sets the channel the trace takes its values from")]
		[DefaultValue (null)]
		public IChannel SourceChannel
		{
			set 
			{
				if (sourceChannel != value)
				{
					sourceChannel = value;
					OnPropertyChanged ("SourceChannel");
				}
			}
			get {	return sourceChannel;	}
		}

		/// <summary>Sets the value from a fraction (0..1) of the trace's range</summary>
		public void SetValueFromFraction ( double fraction, Scale left, Scale right )
		{
			double min, max;
			GetRange (left, right, out min, out max);
			Value = new CyveDex.Values.Double (min + fraction * (max - min));
		}

		/// <summary>Subscribes to the source channel's changes and takes its value now</summary>
		public void Connect ()
		{
			if (connectedChannel == null && sourceChannel != null)
			{
				connectedChannel = sourceChannel;
				connectedChannel.ValueChanged += new EventHandler (OnChannelValueChanged);
				OnChannelValueChanged (connectedChannel, EventArgs.Empty);
			}
		}

		/// <summary>Stops taking the source channel's values</summary>
		public void Disconnect ()
		{
			if (connectedChannel != null)
			{
				connectedChannel.ValueChanged -= new EventHandler (OnChannelValueChanged);
				connectedChannel = null;
			}
		}

		private void OnChannelValueChanged ( object sender, EventArgs e )
		{
			CyveDex.Values.Double v = connectedChannel.Value;
			if (v != null)
			{	// Stored, not written back to the channel
				value = v;
				OnPropertyChanged ("Value");
			}
		}

		/// <summary>The range that RangeSource names</summary>
		private void GetRange ( Scale left, Scale right, out double min, out double max )
		{
			min = minimum;
			max = maximum;
			INumericChannel channel = sourceChannel as INumericChannel;
			if (rangeSource == TraceRangeSources.Source && channel != null)
			{
				min = channel.Minimum;
				max = channel.Maximum;
			}
			else if (rangeSource == TraceRangeSources.LeftScale)
			{
				min = left.Minimum;
				max = left.Maximum;
			}
			else if (rangeSource == TraceRangeSources.RightScale)
			{
				min = right.Minimum;
				max = right.Maximum;
			}
		}

		internal void ResetData ( int bottom )
		{
			for (int i=0; i<points.Length; i++)
				points[i] = bottom;
		}

		internal void UpdateValues ( long previous, int yOffset, double yScale, long count, int width, Scale left, Scale right )
		{
			double min, max;
			GetRange (left, right, out min, out max);
			double v = value.Value;
			double fraction = (max != min) ? (v - min) / (max - min) : 0.0;
			if (fraction > 1.0)
				fraction = 1.0;
			else if (fraction < 0.0)
				fraction = 0.0;
			int y = yOffset - (int)(fraction * yScale);
			// Only the newest width points can be seen
			long first = previous + 1 + Math.Max (0, count - width);
			for (long i = first; i <= previous + count; i++)
			{
				points[i % Trend.MAX_DATA_VALUES] = y;
				values[i % Trend.MAX_DATA_VALUES] = v;
			}
		}

		internal void Draw ( Graphics g, int valueStart, int x, int width, int right )
		{
			if (width < 2)
				return;
			Point[] line = new Point [width];
			for (int i=0; i<width; i++)
			{
				int index = valueStart - i;
				if (index < 0)
					index += Trend.MAX_DATA_VALUES;
				line[i] = new Point (right - x - i, points[index]);
			}
			Pen pen = new Pen (color, 1);
			g.DrawLines (pen, line);
			pen.Dispose ();
		}
	}

	/// <summary>
	/// The traces of a Trend; passes its traces' events on.
	/// </summary>
	public class TraceCollection : PartCollection
	{
		/// <summary>Creates the collection, holding one default trace if withDefault</summary>
		public TraceCollection ( bool withDefault )
		{
			if (withDefault)
				Add (new Trace ());
		}

		public Trace this [int index]
		{
			get {	return (Trace) List[index];	}
		}

		public int Add ( Trace trace )
		{
			return List.Add (trace);
		}

		public void Remove ( Trace trace )
		{
			List.Remove (trace);
		}

		/// <summary>Whether the collection still holds just the default trace, unchanged</summary>
		public bool IsDefaultState ()
		{
			if (Count != 1)
				return false;
			Trace t = this[0];
			return t.Color == Color.Red && t.Minimum == 0 && t.Maximum == 100 && t.RangeSource == TraceRangeSources.LeftScale
				&& t.DefaultValue == 0 && !t.AutoReturn && t.SourceChannel == null;
		}

		public void ResetData ( int width, int bottom )
		{
			foreach (Trace trace in List)
				trace.ResetData (bottom);
		}

		public void UpdateValues ( long previous, int yOffset, double yScale, long count, int width, Scale left, Scale right )
		{
			foreach (Trace trace in List)
				trace.UpdateValues (previous, yOffset, yScale, count, width, left, right);
		}

		public void Draw ( Graphics g, int valueStart, int x, int width, int right )
		{
			foreach (Trace trace in List)
				trace.Draw (g, valueStart, x, width, right);
		}

		public void Connect ()
		{
			foreach (Trace trace in List)
				trace.Connect ();
		}

		public void Disconnect ()
		{
			foreach (Trace trace in List)
				trace.Disconnect ();
		}
	}
}
