using System;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

using CyveDex.Values;
using CyveDex;
using CyveDex.Controls;
using CyveDex.Channels;

namespace CyveDex.Controls
{
	/// <summary>
	/// Summary description for Trend.
	/// </summary>
	[ToolboxBitmap(typeof(CyveDex.Controls.Trend))]
	[LicenseProvider(typeof(CyveDex.Controls.Trend.LicenseProvider))]
	[DefaultProperty("Traces")]
	public class Trend : CyveDex.Controls.Control
	{
		/// <summary>
		/// Static, so every Trend instance hooks into this one pool. Each instance must unhook
		/// itself in Dispose.
		/// </summary>
		private static EventPool update_pool = new EventPool ( 10 );		// single threaded update pool

		public class LicenseProvider :  global::System.ComponentModel.LicenseProvider
		{
			private class License : System.ComponentModel.License
			{
				private string key;
				public License ( string key )
				{
					this.key = key;
				}
				public override string LicenseKey
				{ 
					get		{ return key;	} 
				}
				public override void Dispose()
				{
				}
			}
			
			public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, System.Type type, object instance, bool allowExceptions)
			{
				License lic = null;
                if (context != null)
                {
                    // Check current license
                    string KeyStr = null;

                    // If at design-time, let user enter key via dialog
                    if (context.UsageMode == LicenseUsageMode.Designtime)
                    {
                        // Get RegKey string from Registry override
                        Microsoft.Win32.RegistryKey BaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ( @"SOFTWARE\RHS Dordano\" + type.FullName );
                        if ( BaseKey !=null )
                            KeyStr = BaseKey.GetValue ( "RegKey" ) as string;
                        // Either of the two accepted registry values skips the dialog. Anything
                        // else prompts for a key, and the registry is read again afterwards
                        // because the dialog may have written it.
                        if (KeyStr == null || (KeyStr != "REGISTRATION_KEY_1" && KeyStr != "REGISTRATION_KEY_2"))
                        {	// No registry override found; prompt user to enter key
                            new CyveDex.LicenceForm(type.FullName).ShowDialog();
                            BaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ( @"SOFTWARE\RHS Dordano\" + type.FullName );
                            if ( BaseKey !=null )
                                KeyStr = BaseKey.GetValue ( "RegKey" ) as string;
                        }
                        if (KeyStr != null)
                        {
                            if (KeyStr == "REGISTRATION_KEY_1" || KeyStr == "REGISTRATION_KEY_2")
                            {
                                KeyStr = "{RUN-LICENSE-KEY-PLACEHOLDER}";
                            }
                        }
                        // Cache license key
                        context.SetSavedLicenseKey(typeof(CyveDex.Controls.Trend), KeyStr);
                    }
                    if (KeyStr == null)
                    {	// Check cache
                        KeyStr = context.GetSavedLicenseKey(typeof(CyveDex.Controls.Trend), null);
                    }
                    // Check and return license 
                    if (KeyStr == "{RUN-LICENSE-KEY-PLACEHOLDER}")
                    {
                        lic = new License("Run");
                    }
                    else if (allowExceptions && context.UsageMode != LicenseUsageMode.Designtime)
                    {
                        throw new LicenseException(type, instance, type.FullName + ": Invalid Licence Key - Please contact www.CyveDex.example");
                    }
                    else
                    {
                        lic = new License("None");
                    }
                }
                // Null when there is no context. The constructor then treats the control as being
                // in demo mode.
                return lic;
			}
		}
		

		// Global constants
		private	const double	VERY_SMALL_DOUBLE	= 0.0000000001;
		private const int		BORDER_WIDTH		= 5;
		private const int		GRID_MARK_WIDTH		= 10;
		// Shared constants
		internal	const int	MAX_DATA_VALUES		= 2000;

		// Designer license
		private System.ComponentModel.License license = null;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private	bool	demoMode;

		// Control variables
		// Display rectangle with area for border etc removed
		private Rectangle		paperRect;
		// Display rectangle of trace area - same as paperRect but not including border, and with 1 extra
		//		pixel to accommodate grid marks on bottom, and maybe called scroll rectangle
		private Rectangle		scrollRect;
		private int				timePerPixel;			// 100 ms = 1 Pixel
		private int				leftScaleWidth;			// Width of scale on LHS of trace area
		private int				rightScaleWidth;		// Width of scale on RHS of trace area	
		private int				actualRange;			// Time for Trace area
		private int				gridLineInterval;		// Vertical grid line in ms
		private int				gridMarkInterval;		// Horizontal grid mark interval in ms
		private int				yPointOffset;
		private double			yPointScale;
		private bool			doneRecalculate;
		private bool			redrawNeeded;			// Redraw the displayed area - scrolling has reached the edge

		// Data logging variables variables
		private long[]			time;				
		private long			previousUpdateTime;		// Time stamp at last update to trend
		private long			valueIndex;				// Point in trace data to store next value 0 .. MAX_DATA_VALUES
		private long			scrollAmount;			// Pixels to scroll


		// Cursor variables
		private bool			cursorMoved;			// Flag that cursor should be moved
		private int				capturedCursorIndex;
		private int				newXPos;				// X Position to move cursor to

		// Overall paint management switches
		private bool			recalculateRequired;	// Flag to indicate recalculation is required
		private bool			drawCursors;			// Draw cursors as we scroll
		private bool			redrawAll;				// Redraw everything not incrementally

		// Trace range dragging variables
		private bool			traceGotMouse;			// Trace captured mouse
		private int				enabledTrace;
		private Scale			leftScale;
		private Scale			rightScale;
		private TraceCollection	traces;

		private CursorCollection	cursors;

		// Clipping region in drawing calls
		private Region			scrollRgn;
		private Region			redrawRgn;	// Region to redraw on incremental updates
		private Region			traceRgn;	// Region to restrict traces to

		// Property state
		private bool			scaleWidthIsPercent;	// ScaleWidth is a percent of total width or just pixels
		private int				scaleWidth;				// Width of Scale objects
		private double			gridLineEvery;			// Grid lines in millisecs
		private double			gridMarkEvery;			// Interval between a Grid tick
		private bool			gridEnabled;
		private bool			gridMarksEnabled;
		private double			range;
		private double			baselinePosition;
		private Color			gridColor;
		private Color			gridMarkColor;
		private bool			freeze;
		private bool			useSourceFormat;

		private PropertyChangedEventHandler	propertyHdlr;	// Forwards PropertyChanged events from child(ren)
		private ObjectSearchEventHandler	searchHdlr;

		public Trend()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// When IsValid fails, the || short-circuits, so a null license is never dereferenced.
			demoMode = !LicenseManager.IsValid(GetType(), this, out license) || license.LicenseKey != "Run";

			scaleWidthIsPercent = false;
			scaleWidth = 30;
			gridLineEvery = 5;
			gridMarkEvery = 1;
			gridMarksEnabled = true;
			gridEnabled = true;
			gridColor = Color.SteelBlue;
			gridMarkColor = Color.LightSteelBlue;
			baselinePosition = 0.0;
			range = 10;
			freeze = false;
			enabledTrace = 0;
			useSourceFormat = true;

			recalculateRequired = true;
			drawCursors = true;
			cursorMoved = false;
			redrawAll = true;
			doneRecalculate = false;
			scrollRgn = new Region();
			redrawRgn = new Region();
			traceRgn = new Region();

			timePerPixel = 1000;
			actualRange = 10000;
			gridLineInterval = 5000;
			gridMarkInterval = 1000;
			yPointOffset = 0;
			yPointScale = 0.0;
			paperRect = Rectangle.Empty;
			scrollRect = Rectangle.Empty;
			leftScaleWidth = 0;
			rightScaleWidth = 0;
			redrawNeeded = true;

			previousUpdateTime = Milliseconds ();
			valueIndex = 0;
			scrollAmount = 0;

			// -1 means no cursor is captured.
			capturedCursorIndex = -1;
			traceGotMouse = false;
			newXPos = 0;

			time = new long [MAX_DATA_VALUES];
			// Every slot starts at construction time so the first segments drawn have a valid
			// timestamp for grid alignment.
			for (int i=0; i<MAX_DATA_VALUES; i++)
				time[i] = previousUpdateTime;

			leftScale = new Scale (1);
			rightScale = new Scale (0, ScaleMarkPositions.End, ScaleMarkPositions.End);
			traces = new TraceCollection (true);
			cursors = new CursorCollection ();

			// Hook up child events
			propertyHdlr = new PropertyChangedEventHandler (OnChildPropertyChanged);
			searchHdlr = new ObjectSearchEventHandler (OnObjectSearch);
			leftScale.PropertyChanged += propertyHdlr;
			rightScale.PropertyChanged += propertyHdlr;
			traces.PropertyChanged += propertyHdlr;
			cursors.PropertyChanged += propertyHdlr;
			leftScale.ObjectSearch += searchHdlr;
			rightScale.ObjectSearch += searchHdlr;
			traces.ObjectSearch += searchHdlr;
			cursors.ObjectSearch += searchHdlr;

			// Single threaded update		
			update_pool.UpdateEvent += new EventPool.UpdateEventHandler ( OnUpdate );
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Released whether or not disposing is true.
			if (license != null)
			{
				license.Dispose();
				license = null;
			}
			if( disposing )
			{
				// Delegates compare by target and method, so this new instance removes the one
				// added in the constructor. Without it, the static pool would keep calling
				// OnUpdate on a disposed control and keep it alive.
				update_pool.UpdateEvent -= new EventPool.UpdateEventHandler ( OnUpdate );
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// Trend
			// 
			this.Name = "Trend";
			this.Size = new System.Drawing.Size(312, 150);

		}
		#endregion

		#region Control Properties

		/// <summary>Gets or Sets the style of the Control's Border </summary>
		[Category("Control"), Description ("Gets or Sets the style of the Control's Border")]
		[DefaultValue (BorderStyles.Sunken)]
		public override BorderStyles BorderStyle
		{
			set {	base.BorderStyle = value;	recalculateRequired = true;		}
		}

		/// <summary>Gets or Sets the width of the Control's Border<para/>0 - 0.5   as proprtion of width of control<para/>- or -<para/> >= 1   as a number of pixels</summary>
		[Category("Control"), Description ("Gets or Sets the width of the Control's Border: 0 - 0.5 as proprtion of width of control, or >= 1 as a number of pixels")]
		[DefaultValue (0.1)]
		public override double BorderWidth
		{
			set {	base.BorderWidth = value;	recalculateRequired = true;		}
		}
		#endregion

		#region Trend Properties

		/// <summary>Gets or sets whether the ScaleWidth property refers to pixels or a percentage of the control's total width</summary>
		[Category("Trend"), Description("Gets or sets whether the ScaleWidth property refers to pixels or a percentage of the control's total width")]
		[DefaultValue (false)]
		public bool ScaleWidthIsPercent
		{
			set 
			{	
				// Like the other setters, this one does nothing when the value is unchanged, so
				// reassigning the same value queues no redraw and raises no PropertyChanged.
				if (scaleWidthIsPercent != value)
				{
					scaleWidthIsPercent = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "ScaleWidthIsPercent" );
				}
			}
			
			get {	return scaleWidthIsPercent;		}
		}
	
		/// <summary>Gets or sets the width of Scale objects (in pixels or percent depending on the value of ScaleWidthIsPercent)</summary>
		[Category("Trend"), Description("Gets or sets the width of Scale objects (in pixels or percent depending on the value of ScaleWidthIsPercent)")]
		[DefaultValue (30)]
		public int ScaleWidth
		{
			set 
			{	
				if ( scaleWidth != value )
				{
					scaleWidth = value;		
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "ScaleWidth" );

				}
			}
			
			get {	return scaleWidth;		}
		}
	
		/// <summary>Gets or sets the number of Seconds between grid lines</summary>
		[Category("Trend"), Description("Gets or sets the number of Seconds between grid lines")]
		[DefaultValue (5)]
		public double GridLineEvery
		{
			set 
			{	
				if ( gridLineEvery != value )
				{
					gridLineEvery = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "GridLineEvery" );

				}
			}
			
			get {	return gridLineEvery;		}
		}
	
		/// <summary>Gets or sets the number of Seconds between grid marks</summary>
		[Category("Trend"), Description("Gets or sets the number of Seconds between grid marks")]
		[DefaultValue (1)]
		public double GridMarkEvery
		{
			set 
			{	
				if ( gridMarkEvery != value )
				{
					gridMarkEvery = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "GridMarkEvery" );

				}
			}
			
			get {	return gridMarkEvery;		}
		}
	
		/// <summary>Gets or sets whether Grid Marks are enabled</summary>
		[Category("Trend"), Description("Gets or sets whether Grid Marks are enabled")]
		[DefaultValue (true)]
		public bool GridMarksEnabled
		{
			set 
			{	
				if ( gridMarksEnabled != value )
				{
					gridMarksEnabled = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "GridMarksEnabled" );
				}
			}
			
			get {	return gridMarksEnabled;	}
		}
	
		/// <summary>Gets or sets whether the Grid is enabled</summary>
		[Category("Trend"), Description("Gets or sets whether the Grid is enabled")]
		[DefaultValue (true)]
		public bool GridEnabled
		{
			set 
			{	
				if ( gridEnabled != value )
				{
					gridEnabled = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "GridEnabled" );
				}
			}
			
			get {	return gridEnabled;	}
		}

		/// <summary>Gets or sets the number of seconds visible on the Trend</summary>
		[Category("Trend"), Description("Gets or sets the number of seconds visible on the Trend")]
		[DefaultValue (10)]
		public double Range
		{
			set 
			{	
				if ( range != value )
				{
					range = value;	
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "Range" );
				}
			}
			
			get {	return range;	}
		}

		/// <summary>Gets or sets the position of the baseline as proportion of the Trend (0..1)</summary>
		[Category("Trend"), Description("Gets or sets the position of the baseline as proportion of the Trend (0..1)")]
		[DefaultValue (0.0)]
		public double BaselinePosition
		{
			set 
			{	
				if ( baselinePosition != value )
				{
					baselinePosition = value;
					recalculateRequired = true;
					AddToQueue ( false );
					OnPropertyChanged ( "BaselinePosition" );
				}
			}
			
			get {	return baselinePosition;	}
		}
		
		/// <summary>Gets or sets whether the display is frozen or scrolling</summary>
		[Category("Trend"), Description("Gets or sets whether the display is frozen or scrolling")]
		[DefaultValue (false)]
		public bool Freeze
		{
			set 
			{
				if ( freeze != value )
				{
					freeze = value;
					if ( !freeze )
					{	// Ensure value index set up to point as next value to be stored
						// Leaving freeze advances the ring index and scroll by two pixels.
						// Restarting the clock from now keeps OnUpdate from treating the whole
						// frozen interval as elapsed time.
						valueIndex = ( valueIndex+2 ) % MAX_DATA_VALUES;					
						scrollAmount += 2;
						previousUpdateTime = Milliseconds ();
					}
					AddToQueue ( false );
					OnPropertyChanged ( "Freeze" );
				}
			}
			get {	return freeze;	}
		}

		/// <summary>Gets or sets the color of the Grid</summary>
		[Category("Trend"), Description("Gets or sets the color of the Grid")]
		public Color GridColor
		{
			set 
			{	if (gridColor != value)
				{
					// Colours do not affect layout, so no recalculation is requested.
					gridColor = value;
					AddToQueue ( false );
					OnPropertyChanged ( "GridColor" );
				}
			}
			get {	return gridColor;	}
		}
		private bool ShouldSerializeGridColor ()
		{
			return gridColor != Color.SteelBlue;
		}
		public void ResetGridColor ()
		{
			gridColor = Color.SteelBlue;
		}

		/// <summary>Gets or sets the color of the Grid Marks</summary>
		[Category("Trend"), Description("Gets or sets the color of the Grid Marks")]
		public Color GridMarkColor
		{
			set 
			{	if (gridMarkColor != value)
				{
					gridMarkColor = value;
					AddToQueue ( false );
					OnPropertyChanged ( "GridMarkColor" );
				}
			}
			get {	return gridMarkColor;	}
		}
		private bool ShouldSerializeGridMarkColor ()
		{
			return gridMarkColor != Color.LightSteelBlue;
		}
		public void ResetGridMarkColor ()
		{
			gridMarkColor = Color.LightSteelBlue;
		}
		
		/// <summary>Gets the Left hand Scale object</summary>
		[Category("Trend"), Description("Gets the Left hand Scale object")]
		[DesignerSerializationVisibility (DesignerSerializationVisibility.Content)]
		public Scale LeftScale
		{
			get { return leftScale; }
		}
		private bool ShouldSerializeLeftScale ()
		{
			return true;
		}
		public void ResetLeftScale ()
		{
			leftScale = new Scale (1);
		}
		
		/// <summary>Gets the Right hand Scale object</summary>
		[Category("Trend"), Description("Gets the Right hand Scale object")]
		[DesignerSerializationVisibility (DesignerSerializationVisibility.Content)]
		public Scale RightScale
		{
			get { return rightScale; }
		}
		private bool ShouldSerializeRightScale ()
		{
			return true;
		}
		public void ResetRightScale ()
		{
			rightScale = new Scale (0, ScaleMarkPositions.End, ScaleMarkPositions.End);
		}

		/// <summary>Gets or sets the Collection of Trace objects</summary>
		[Category("Trend"), Description("Gets or sets the Collection of Trace objects")]
		[DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)]
		public TraceCollection Traces
		{
			get { return traces; }
			set 
			{
				// Handlers move with the collection, so the old one stops forwarding events to
				// this control.
				if (traces != null)
				{
					traces.PropertyChanged -= propertyHdlr;
					traces.ObjectSearch -= searchHdlr;
				}
				traces = value;
				if (traces != null)
				{
					traces.PropertyChanged += propertyHdlr;
					traces.ObjectSearch += searchHdlr;
				}
				OnPropertyChanged ( "Traces" );
			}
		}
		private bool ShouldSerializeTraces ()
		{
			return !traces.IsDefaultState ();
		}
		public void ResetTraces ()
		{
			traces = new TraceCollection (true);
		}

		/// <summary>Gets or sets the Collection of Cursor objects</summary>
		[Category("Trend"), Description("Gets or sets the Collection of Cursor objects")]
		[DesignerSerializationVisibility (DesignerSerializationVisibility.Visible)]
		public CursorCollection Cursors
		{
			get { return cursors; }
			set 
			{
				if (cursors != null)
				{
					cursors.PropertyChanged -= propertyHdlr;
					cursors.ObjectSearch -= searchHdlr;
				}
				cursors = value;
				if (cursors != null)
				{
					cursors.PropertyChanged += propertyHdlr;
					cursors.ObjectSearch += searchHdlr;
				}
				OnPropertyChanged ( "Cursors" );
			}
		}
		private bool ShouldSerializeCursors ()
		{
			return cursors.Count > 0;
		}
		public void ResetCursors ()
		{
			cursors = new CursorCollection ();
		}

		/// <summary>Gets or sets the zero-based index of the Trace that can be updated by dragging. Specify -1 to Disable input</summary>
		[Category("Trend"), Description("Gets or sets the zero-based index of the Trace that can be updated by dragging. Specify -1 to Disable input")]
		[DefaultValue (0)]
		public int EnabledTrace
		{
			set
			{
				if (enabledTrace != value)
				{
					enabledTrace = value;
					OnPropertyChanged ( "EnabledTrace" );
				}
			}
			get {	return enabledTrace;	}
		}
		#endregion

		#region Inherited behaviours

		protected override void Repaint ( bool FullRedraw, Graphics g )
		{
			CalculateDisplayRectangle ();

			// Call base class to fill background
			base.Repaint ( FullRedraw, g );

			// Guards the same state that OnUpdate changes from the update pool.
			lock ( this )
			{
				// Intersect drawing area with clip region of graphics object
				base.SetDisplayRegion (g);

				// A resize forces the layout to be worked out again before any drawing.
				if (resized)
				{
					recalculateRequired = true;
					resized = false;
				}
				if (cursorMoved)
				{	// Move the captured cursor and remember the area it has uncovered
					Region uncoveredRgn;
					scrollRgn = cursors.MoveCursor (capturedCursorIndex, g, newXPos, scrollRect, timePerPixel, actualRange, out uncoveredRgn);
					doneRecalculate = true;
					redrawRgn.Union (uncoveredRgn);
					drawCursors = true;
					redrawNeeded = true;
					redrawAll = true;
					cursorMoved = false;
				}
				Region drawingRgn = new Region (this.DisplayRectangle);

				if (FullRedraw || recalculateRequired)
				{	// Recalculate local variables, back/text colour clear, everything...
					if (recalculateRequired)
						Recalculate (g);
					if (!FullRedraw)
						g.FillRectangle (backBrush, this.DisplayRectangle);
					DrawScales (g);
					drawCursors = true;
					g.IntersectClip (drawingRgn);
					redrawNeeded = false;
					DrawText (g, false, g.Clip);
					if (demoMode)
					{
						Rectangle demoWarningRect = this.DisplayRectangle;
						demoWarningRect.Height = (int)(System.Windows.Forms.Control.DefaultFont.GetHeight())+3;	// hack, maybe no good for other fonts
						DrawDemoText (g, demoWarningRect, this.BackColor);
					}
				}
				else
				{	// Incremental update - continue updating traces after scroll
					// A full redraw skips narrowing to the scroll region so cursor moves can
					// repaint uncovered areas.
					if (!redrawAll)
					{
						// After a recalculation the cursor text regions are merged into the scroll
						// region once, then the flag is cleared.
						if (doneRecalculate)
						{
							scrollRgn = cursors.CombineTextRegions (scrollRgn);
							doneRecalculate = false;
						}
						drawingRgn.Intersect (scrollRgn);
					}
					g.IntersectClip (drawingRgn);
					DrawText (g, true, g.Clip);
				}
		
				// Everything pending has been drawn, so the next paint goes back to incremental
				// mode.
				scrollAmount = 0;
				redrawNeeded = false;	// Back to incremental updates
				redrawAll = false;
				redrawRgn.MakeEmpty ();
				g.Flush ();
			
				drawingRgn.Dispose ();
			}
		}

		private void Recalculate ( Graphics g )
		{
			CalculateTrendRectangles ();

			scrollRgn = cursors.Recalculate (g, scrollRect, actualRange, timePerPixel);

			Rectangle r = paperRect;
			// One extra row so traces may draw on the bottom edge of the paper area.
			r.Height += 1;
			traceRgn = new Region (r);
			
			// Seconds to milliseconds, truncated. For example, 5 becomes 5000. Values under 1 ms
			// become 0, and the grid drawing divides by these intervals.
			gridLineInterval = (int)(gridLineEvery * 1000);
			gridMarkInterval = (int)(gridMarkEvery * 1000);
			yPointOffset = paperRect.Bottom;
			yPointScale = paperRect.Height-VERY_SMALL_DOUBLE;

			recalculateRequired = false;
			doneRecalculate = true;
		}

		private void CalculateTrendRectangles ()
		{
			Rectangle oldPaperRect = paperRect;
			int fontHeightHalf;				// Half height of font
			int timeTextHeight = 0;			// Height of text for time
			int unitTextHeight = 0;			// Height of unit name text and cursor value text
			int gridMarkHeight = 1;			// 1 when grid off

			paperRect = this.DisplayRectangle;

			//
			// Work out scale widths
			//

			int scaleWidthTemp;

			// In percent mode the width is taken from the display width. For example, 400 px at 30
			// percent gives 120, and each enabled scale then takes 121 px. A disabled scale still
			// leaves a 5 px border.
			scaleWidthTemp = (!scaleWidthIsPercent) ? scaleWidth : (this.DisplayRectangle.Width * scaleWidth) / 100;
			leftScaleWidth  = (!leftScale.Enabled)  ? BORDER_WIDTH : scaleWidthTemp + 1;
			rightScaleWidth = (!rightScale.Enabled) ? BORDER_WIDTH : scaleWidthTemp + 1;

			paperRect.X		  += leftScaleWidth;
			paperRect.Width		  -= (leftScaleWidth + rightScaleWidth);

			//
			// Work out height
			//

			paperRect.Y		+= BORDER_WIDTH;					// Border at top
			paperRect.Height	   -= (GRID_MARK_WIDTH);			// Bottom-gap for grid marks

			if (demoMode)
			{
				int demoTextHeight = (int)(System.Windows.Forms.Control.DefaultFont.GetHeight())+3;
				paperRect.Y		+= demoTextHeight;
				paperRect.Height -= demoTextHeight;
			}

			fontHeightHalf = System.Math.Abs((int)(this.Font.GetHeight() / 2));
			if (cursors.CursorVisible ())		// May need some space for cursor text
				unitTextHeight = CursorCollection.TEXT_HEIGHT;		// cursor text is in its own font
			if (gridMarksEnabled)				// Leave some space for gridmarks
				gridMarkHeight = GRID_MARK_WIDTH;

			timeTextHeight = Math.Max (fontHeightHalf, unitTextHeight);

			paperRect.Y		+= timeTextHeight;									// Space for time text at top
			// The bottom gap must fit the larger of half the font height and the cursor text plus
			// grid marks.
			paperRect.Height -= (timeTextHeight + Math.Max (fontHeightHalf, unitTextHeight+gridMarkHeight));// Space for time/units at bottom

			// Scroll rectangle - same as paper rect but taller by number of pixels used for grid marks
			//		(useful for positioning text for example)
			scrollRect = paperRect;
			scrollRect.Height += gridMarkHeight;

			// Calculate time per pixel and range of data being displayed (must be exact since we use this value
			// for stepping duration of buttons while mouse is down)
			timePerPixel = (int)((range * 1000) / paperRect.Width) + 1;
			// Kept as an exact multiple of timePerPixel so cursor positions and button stepping
			// convert between pixels and time without drift.
			actualRange = timePerPixel*paperRect.Width;

			// Tell trace area width of workspace
			if (!oldPaperRect.Equals(paperRect))
			{
				traces . ResetData (paperRect.Width, paperRect.Bottom);
			}

		}

		public override void Connect ()
		{
			if (traces!=null)
				traces.Connect();
			if (cursors!=null)
			cursors.Connect();
			if (leftScale!=null)
				leftScale.Connect ();
			if (rightScale!=null)
				rightScale.Connect();
		}
		public override void Disconnect ()
		{
			if (traces!=null)
				traces.Disconnect();
			if (cursors!=null)
			cursors.Disconnect();
			if (leftScale!=null)
				leftScale.Disconnect();
			if (rightScale!=null)
				rightScale.Disconnect();
		}

		#endregion

		#region Drawing

		private void DrawScales ( Graphics g )
		{
			Rectangle scaleRect = new Rectangle ();

			scaleRect.Y			= paperRect.Y;
			scaleRect.Height	= paperRect.Height;

			if (leftScale.Enabled)
			{
				scaleRect.X = this.DisplayRectangle.X-1;
				scaleRect.Width = leftScaleWidth;
				leftScale.Draw (g, scaleRect, ScaleOrientations.Left, this.Font, 0.0);
			}

			if (rightScale.Enabled)
			{
				scaleRect.X		= paperRect.Right;
				scaleRect.Width	= rightScaleWidth;
				rightScale.Draw (g, scaleRect, ScaleOrientations.Left, this.Font, 0.0);
			}
		}

		private void DrawText ( Graphics g, bool Scroll, Region DrawRegion )
		{
			if (redrawNeeded)
			{
				g.Clip = DrawRegion;
				g.IntersectClip (redrawRgn);
				// Nothing needs clearing when the pending redraw region lies outside the current
				// clip.
				if (!g.IsClipEmpty)
	                g.FillRectangle ( backBrush, base.ClientRectangle );
			}

			g.IntersectClip (scrollRgn);

			// Double buffered text scroll code
			Bitmap tempImg = new Bitmap (base.ClientRectangle.Width, base.ClientRectangle.Height);

			Graphics textGraphics = Graphics.FromImage (tempImg);
			if (!g.IsClipEmpty)
				RedrawTrendSegment (textGraphics, scrollRect, DrawRegion);

			g.Clip = DrawRegion;
			textGraphics.Clip = DrawRegion;
			cursors.Draw (textGraphics, drawCursors, scrollRect.Right, traces, valueIndex, backBrush);
			textGraphics.Dispose ();

			g.DrawImage (tempImg, 0, 0);
			tempImg.Dispose ();
		}

		private void ScrollTrend (Graphics g, Region DrawRegion)
		{
			// Double buffered text scroll code
			if (scrollAmount > 0)
			{
				Bitmap tempImg = new Bitmap (base.ClientRectangle.Width, base.ClientRectangle.Height);

				Graphics textGraphics = Graphics.FromImage (tempImg);
				RedrawTrendSegment (textGraphics, scrollRect, DrawRegion);
				textGraphics.Dispose ();

				g.DrawImage (tempImg, 0, 0);
				tempImg.Dispose ();
			}
			else
				RedrawTrendSegment (g, scrollRect, DrawRegion);
		}

		private void RedrawTrendSegment ( Graphics g, Rectangle Segment, Region DrawRegion )
		{
			int			x, scrollWidth, valueStart;
			long		t;
			Pen			mainPen;
			int			zeroPosn;
			
			mainPen = new Pen (leftScale.Color, 1);

			// The baseline is measured up from the bottom. For example, a height of 200 with
			// position 0.5 puts it 100 px above paperRect.Bottom.
			zeroPosn = paperRect.Bottom-(int)(paperRect.Height*baselinePosition);
			// x is how far back from the right edge of the trace area this segment ends. It
			// indexes back from valueIndex into the ring of stored values.
			x = paperRect.Right-Segment.Right-1;
			if (x < 0) 
				x = 0;
			scrollWidth		= Segment.Width+2;
			if (x+scrollWidth > paperRect.Width)	// Snip scrollWidth if it's too wide
				scrollWidth = paperRect.Width-x;

			// Steps back x slots in the ring. For example, valueIndex 5 and x 10 give -5, which
			// wraps to 1995.
			valueStart		= (int)(valueIndex - x);		// Just the way it works... :- )
			if (valueStart < 0)
				valueStart += MAX_DATA_VALUES;
			t				= time[valueStart];			// Time of first value in this segment

			// Wipe entire segment
			g.FillRectangle ( backBrush, Segment );

			if ( gridEnabled )
			{
				Pen			gridPen;
				int			p;
				double		timeOffset;

				gridPen = new Pen ( gridColor, 1 );

				// Find first grid line after the end of the data so we can work our way down
				timeOffset = Math.Floor ((double)(t / gridLineInterval));	// Round down to previous point
				timeOffset *= gridLineInterval;
				// Converts a grid time to a pixel column measured back from the right edge using
				// the latest update time. The loop walks one interval further back each pass until
				// it leaves the segment on the left.
				p = scrollRect.Right - (int)((previousUpdateTime - timeOffset)/timePerPixel);
				while(p >= Segment.X)
				{
					if ( p < Segment.Right ) 
						g.DrawLine ( gridPen, p, paperRect.Bottom, p, paperRect.Top );
					timeOffset -= gridLineInterval;		// Next grid line back
					p = scrollRect.Right - (int)((previousUpdateTime - timeOffset)/timePerPixel);
				}
				// Grid line on scale boundaries
				Scale scale = null;
				if (leftScale.Enabled)
					scale = leftScale;
				else if (rightScale.Enabled)
					scale = rightScale;
				if (scale != null)
				{
					double valueRange = scale.Maximum - scale.Minimum;
					if (valueRange != 0)
					{
						// Find scale mark value just below minimum
						double gridLineInterval = (scale.MajorMarksRepeat/scale.MinorMarksDivisions);
						// Steps down from MajorMarksStart to at or below Minimum, then climbs in
						// minor steps. This loop assumes MajorMarksRepeat is positive.
						double yVal = scale.MajorMarksStart;
						while(yVal>scale.Minimum)
							yVal -= scale.MajorMarksRepeat;
						// Work our way up to the maximum
						int firstGridLine = 0;
						while(yVal <= scale.Maximum)
						{
							double	normVal = (yVal - scale.Minimum) / valueRange;	// 0..1
							int		h = (int) (paperRect.Bottom - paperRect.Height * normVal);
							// A line is drawn only when the countdown reaches zero at or above
							// MajorMarksStart, which means once per major mark. For example, with
							// Minimum 0, Maximum 100, start 0, repeat 20 and 5 divisions, lines
							// fall at 0, 20, 40 … 100. The small tolerance absorbs rounding from
							// repeatedly adding repeat/divisions.
							if ( yVal >= (scale.MajorMarksStart - VERY_SMALL_DOUBLE)  &&  firstGridLine == 0 )
							{
								if ( h < Segment.Bottom ) 
									g.DrawLine ( gridPen, Segment.Left, h, Segment.Right, h );
								firstGridLine = scale.MinorMarksDivisions;	// next line is scale.MinorMarksDivisions intervals away
							}
							if (firstGridLine == 0)
								firstGridLine = scale.MinorMarksDivisions;
							
							yVal += gridLineInterval;
							firstGridLine--;
						}
					}
				}
				// Time line
				g.DrawLine ( mainPen, Segment.X, zeroPosn, Segment.Right, zeroPosn );


				// Grid Marks
				if ( gridMarksEnabled )
				{
					Pen		gridMarkPen;

					gridMarkPen = new Pen ( gridMarkColor, 1 );
					timeOffset = Math.Floor ((double)(t / gridMarkInterval));
					timeOffset *= gridMarkInterval;

					p = scrollRect.Right - (int)((previousUpdateTime-timeOffset)/timePerPixel);
					while(p >= Segment.X)
					{
						if ( p < Segment.Right )
						{
							// With the baseline at the bottom, marks hang 8 px down into the grid
							// mark gap. Otherwise they straddle the baseline by 4 px each way.
							if (baselinePosition == 0.0)
								g.DrawLine ( gridMarkPen, p, zeroPosn+8, p, zeroPosn );					
							else
								g.DrawLine ( gridMarkPen, p, zeroPosn+4, p, zeroPosn-4 );									
						}
						timeOffset -= gridMarkInterval;		// Next grid tick back
						p = scrollRect.Right - (int)((previousUpdateTime-timeOffset)/timePerPixel);
					}
					gridMarkPen.Dispose ();
				}

				gridPen.Dispose ();
			}	

			mainPen.Dispose ();
			g.Clip = DrawRegion;
			g.IntersectClip (traceRgn);
			traces . Draw (g, valueStart, x, scrollWidth, paperRect.Right);
		}


		#endregion

		#region Private helper methods

		private void SetFormat ()
		{
			// The first trace sets the left scale, and also the right scale when it is the only
			// trace. A second trace takes over the right scale.
			if (useSourceFormat && traces.Count > 0)
			{
				IInfoChannel ch = traces[0].SourceChannel as IInfoChannel;
				if (ch!=null)
				{
					// A null tooltip from the channel is shown as empty text.
					ToolTipText = ch.ToolTip == null ? "" : ch.ToolTip;
					INumericChannel nch = ch as INumericChannel;
					if (nch != null)
					{
						leftScale.Minimum = nch.Minimum;
						leftScale.Maximum = nch.Maximum;
						if (traces.Count < 2)
						{
							rightScale.Minimum = nch.Minimum;
							rightScale.Maximum = nch.Maximum;
						}
					}
				}
				if (traces.Count > 1)
				{
					INumericChannel nch = traces[1].SourceChannel as INumericChannel;
					if (nch!=null)
					{
						rightScale.Minimum = nch.Minimum;
						rightScale.Maximum = nch.Maximum;
					}
				}
			}
		}

		/// <summary>Milliseconds on a clock that never wraps; the frequency is divided first so the count cannot overflow</summary>
		private static long Milliseconds ()
		{
			// For example, a frequency of 10,000,000 ticks per second gives a divisor of 10,000.
			return Stopwatch.GetTimestamp () / (Stopwatch.Frequency / 1000);
		}

		/// <summary>Timed 'background' updates to trend channels</summary>
		private void OnUpdate ()
		{
			// Runs from the shared static update pool, so it takes the same lock as Repaint to
			// keep indices, times and scroll state consistent between the two.
			lock ( this )
			{
				long	currentTime;
				bool	addToQueue;
		
				currentTime = Milliseconds ();

				// The time is still read when frozen, but nothing is stored. Unfreezing resets
				// previousUpdateTime so the frozen period is not scrolled in as one jump.
				if (freeze)		// Don't trend if frozen
					return;	

				// A pixel column is added only once more than one pixel's worth of time has
				// passed; shorter gaps leave state untouched and queue no redraw.
				addToQueue = ( currentTime - previousUpdateTime > timePerPixel );

				if ( addToQueue )	// Buffer for scrolling only if we're going to scroll
				{
					// Rounding down to a multiple of timePerPixel keeps sample times on the pixel
					// grid. For example, with timePerPixel 34, previous time 1000 and current time
					// 1100: 1100 becomes 1088, and (1088-1000)/34 gives 2 pixels to scroll.
					currentTime /= timePerPixel;	// Ensure time goes up in steps of timePerPixel
					currentTime *= timePerPixel;	// And is positive...
					long	timeToScroll;			// Milliseconds to scroll

					timeToScroll = (currentTime-previousUpdateTime)/timePerPixel;
					if (timeToScroll < 0)
						timeToScroll = 0;

					scrollAmount += timeToScroll;		// Signal to Repaint that we need to scroll

					// Slots are filled starting one past the current index. In the example above,
					// slot valueIndex+1 gets the skipped-pixel time and slot valueIndex+2 gets the
					// sample time. valueIndex then ends on that last slot.
					int datumIndex = (int)((valueIndex+1) % MAX_DATA_VALUES);

					// Fill data array times
					if (timeToScroll > 1 && timeToScroll < paperRect.Width)
					{	// Set value for each pixel position skipped over
						for (long t=1; t<timeToScroll; t++)
						{
							time[datumIndex] = currentTime ;
							datumIndex ++ ;
							datumIndex %= MAX_DATA_VALUES;
						}
					}
					// Remember the time we took this sample
					time[datumIndex] = currentTime ;

					// Remember index of the previous value
					long v = valueIndex;

					// Store current time
					valueIndex = (valueIndex + timeToScroll) % MAX_DATA_VALUES;	
					previousUpdateTime = currentTime;

					// v is the index before advancing, so the traces can place their new values
					// relative to where the previous update ended.
					traces.UpdateValues ( v, yPointOffset, yPointScale, timeToScroll, paperRect.Width, leftScale, rightScale );
				}

				if ( addToQueue ) 
					AddToQueue ( false );	// We've brought data up to date - now we must render it
			}
		}

		#endregion

		#region Events

		protected override void OnMouseDown ( MouseEventArgs e )
		{
			if (e.Button == MouseButtons.Left)
			{
				// Check for cursor sliders first
				capturedCursorIndex = cursors.PointInCursorRect (e.X, e.Y);
				if (capturedCursorIndex >= 0)
				{
					Capture = true;
				}
				else if (enabledTrace >= 0 && enabledTrace < traces.Count)
				{	// Check for mouse hit within trend 
					// Must be outside scroll rect area but within display rect (border around sides)
					double val;
					// Dragging a trace value is only accepted in the side margins, outside the
					// scroll area but inside the display rectangle.
					if ( (e.X > scrollRect.Right &&  e.X < DisplayRectangle.Right)
						|| (e.X < scrollRect.Left && e.X > DisplayRectangle.Left) )
					{
						if ( e.Y > scrollRect.Top && e.Y < scrollRect.Bottom )
						{
							traceGotMouse = true;
							// Height fraction measured up from the top of the paper. For example,
							// Top 20, Height 200 and Y 70 give 1 - 50/200 = 0.75.
							val = 1.0 - (e.Y - paperRect.Top) / (double)paperRect.Height;
							traces[enabledTrace].SetValueFromFraction (val, leftScale, rightScale);
							Capture = true;
						}
					}
				}
			}
			base.OnMouseDown ( e );
		}

		protected override void OnMouseMove ( MouseEventArgs e )
		{
			if (Capture) 
			{
				if (capturedCursorIndex >= 0)		// Move cursor if one has been captured
				{
					newXPos = e.X;
					cursorMoved = true;
					redrawAll = true;
					AddToQueue(false);
				}
				else if (traceGotMouse)
				{	// User (probably) wants to change value of captured trace
					double val;

					val = 1.0 - (e.Y - paperRect.Top) / (double)paperRect.Height;

					// clip to range 0..1
					if (val > 1.0)
						val = 1.0;
					else if (val < 0.0)
						val = 0.0;

					traces[enabledTrace].SetValueFromFraction (val, leftScale, rightScale);
				}
			}				
			base.OnMouseMove ( e );
		}

		protected override void OnMouseUp ( MouseEventArgs e )
		{
			if ( Capture )
			{
				if (capturedCursorIndex >= 0)		// Done moving cursor
				{
					capturedCursorIndex = -1;
				}
				if (traceGotMouse)
				{	// Done trying to change trace - reset to default if trace is auto return
					traceGotMouse = false;
					// The index is checked again because EnabledTrace or the trace list may have
					// changed during the drag.
					if (enabledTrace >= 0 && enabledTrace < traces.Count)
					{
						Trace trace = traces[enabledTrace];
						// Auto-return traces go back to their default value when the mouse is
						// released.
						if ( trace.AutoReturn )
							trace.Value = new CyveDex.Values.Double (trace.DefaultValue);
					}
				}

				Capture = false;
			}
			base.OnMouseUp ( e );
		}

		
		protected override void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A new source channel copies its ranges to the scales. Plain value changes are drawn
			// incrementally and need no relayout.
			if (e.PropertyName == "SourceChannel")
				SetFormat ();
			else if (e.PropertyName != "Value")
				recalculateRequired = true;
			AddToQueue(false);
		}

		#endregion
	}
}
