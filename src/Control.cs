using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CyveDex.Controls
{
	/// <summary>
	/// Base of the CyveDex controls: border, background, queued repaints, tooltip and property change events.
	/// </summary>
	public abstract class Control : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Lets BeginInvoke run QueuedRepaint on the thread that owns the handle.
		/// </summary>
		private delegate void RepaintHandler ( bool fullRedraw );

		private BorderStyles	borderStyle;
		private double			borderWidth;
		private Rectangle		displayRect;
		private string			toolTipText;
		private ToolTip			toolTip;

		/// <summary>Set when the control has been resized</summary>
		protected bool			resized;
		/// <summary>Brush of BackColor</summary>
		protected Brush			backBrush;

		/// <summary>Raised when a property of the control or of one of its children changes</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		public Control()
		{
			borderStyle = BorderStyles.Sunken;
			borderWidth = 0.1;
			toolTipText = "";
			toolTip = new ToolTip ();
			backBrush = new SolidBrush (BackColor);
			resized = true;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				toolTip.Dispose ();
				backBrush.Dispose ();
			}
			base.Dispose( disposing );
		}

		/// <summary>Gets or Sets the style of the Control's Border </summary>
		[Category("Control"), Description ("Gets or Sets the style of the Control's Border")]
		[DefaultValue (BorderStyles.Sunken)]
		public new virtual BorderStyles BorderStyle
		{
			set 
			{
				if (borderStyle != value)
				{
					borderStyle = value;
					Invalidate ();
					OnPropertyChanged ( "BorderStyle" );
				}
			}
			get {	return borderStyle;	}
		}

		/// <summary>Gets or Sets the width of the Control's Border<para/>0 - 0.5   as proprtion of width of control<para/>- or -<para/> >= 1   as a number of pixels</summary>
		[Category("Control"), Description ("Gets or Sets the width of the Control's Border: 0 - 0.5 as proprtion of width of control, or >= 1 as a number of pixels")]
		[DefaultValue (0.1)]
		public virtual double BorderWidth
		{
			set 
			{
				if (borderWidth != value)
				{
					borderWidth = value;
					Invalidate ();
					OnPropertyChanged ( "BorderWidth" );
				}
			}
			get {	return borderWidth;	}
		}

		/// <summary>Gets or sets the text shown as the control's tooltip</summary>
		[Category("Control"), Description ("Gets or sets the text shown as the control's tooltip")]
		[DefaultValue ("")]
		public string ToolTipText
		{
			set 
			{
				if (toolTipText != value)
				{
					toolTipText = value;
					toolTip.SetToolTip (this, value);
					OnPropertyChanged ( "ToolTipText" );
				}
			}
			get {	return toolTipText;	}
		}

		/// <summary>Gets the client area less the border</summary>
		public override Rectangle DisplayRectangle
		{
			get {	return displayRect;	}
		}

		/// <summary>Works out the client area less the border</summary>
		protected void CalculateDisplayRectangle ()
		{
			// Only OnResize calls this, so DisplayRectangle is Empty until the first resize.
			displayRect = ClientRectangle;
			if (borderStyle != BorderStyles.None)
			{
				// Below 1 the width is a fraction of the client width, else whole pixels. The same
				// inset applies on all four sides. For example, 400 x 300 at 0.1 gives 40 px and a
				// display rectangle of 40, 40, 320, 220.
				int width = (int)(borderWidth < 1 ? ClientRectangle.Width * borderWidth : borderWidth);
				displayRect.Inflate (-width, -width);
			}
		}

		/// <summary>Fills the background (on a full redraw) and draws the border</summary>
		protected virtual void Repaint ( bool FullRedraw, Graphics g )
		{
			// A partial redraw keeps what is already drawn and only repaints the border.
			if (FullRedraw)
				g.FillRectangle (backBrush, ClientRectangle);
			if (borderStyle == BorderStyles.None)
				return;

			Rectangle outer = ClientRectangle;
			Rectangle inner = displayRect;
			// Two L-shaped bands between the client and display rectangles. The first covers the
			// left and top edges and the second the bottom and right. Raised lights the top-left
			// band and Sunken darkens it.
			Point[] topLeft = { new Point (outer.Left, outer.Bottom), outer.Location, new Point (outer.Right, outer.Top),
								  new Point (inner.Right, inner.Top), inner.Location, new Point (inner.Left, inner.Bottom) };
			Point[] bottomRight = { new Point (outer.Left, outer.Bottom), new Point (outer.Right, outer.Bottom), new Point (outer.Right, outer.Top),
									  new Point (inner.Right, inner.Top), new Point (inner.Right, inner.Bottom), new Point (inner.Left, inner.Bottom) };
			Brush light = new SolidBrush (ControlPaint.Light (BackColor));
			Brush dark = new SolidBrush (ControlPaint.Dark (BackColor));
			g.FillPolygon (borderStyle == BorderStyles.Raised ? light : dark, topLeft);
			g.FillPolygon (borderStyle == BorderStyles.Raised ? dark : light, bottomRight);
			light.Dispose ();
			dark.Dispose ();
		}

		/// <summary>Asks for a repaint; may be called from any thread</summary>
		protected void AddToQueue ( bool fullRedraw )
		{
			// BeginInvoke needs a window handle, so requests made before the handle exists are
			// dropped.
			if (!IsHandleCreated)
				return;
			try
			{
				// Posts the repaint and returns at once. Repaint then runs on the UI thread
				// whatever thread asked for it.
				BeginInvoke (new RepaintHandler (QueuedRepaint), new object[] { fullRedraw });
			}
			catch (InvalidOperationException)
			{	// Handle destroyed since the check
			}
		}

		private void QueuedRepaint ( bool fullRedraw )
		{
			// The handle may have been destroyed between posting and running.
			if (!IsHandleCreated)
				return;
			// Draws straight to the window, outside any paint event.
			Graphics g = CreateGraphics ();
			Repaint (fullRedraw, g);
			g.Dispose ();
		}

		/// <summary>Restricts drawing to the display rectangle</summary>
		protected void SetDisplayRegion ( Graphics g )
		{
			g.IntersectClip (DisplayRectangle);
		}

		/// <summary>Writes the unlicensed notice in r</summary>
		protected void DrawDemoText ( Graphics g, Rectangle r, Color backColor )
		{
			Brush back = new SolidBrush (backColor);
			Brush fore = new SolidBrush (ForeColor);
			g.FillRectangle (back, r);
			g.DrawString ("Unlicensed - demo mode", System.Windows.Forms.Control.DefaultFont, fore, r);
			back.Dispose ();
			fore.Dispose ();
		}

		protected void OnPropertyChanged ( string name )
		{
			if (PropertyChanged != null)
				PropertyChanged (this, new PropertyChangedEventArgs (name));
		}

		/// <summary>A child (scale, trace, cursor...) has changed</summary>
		protected virtual void OnChildPropertyChanged ( object sender, PropertyChangedEventArgs e )
		{
			// Partial repaint, so the background is not refilled.
			AddToQueue (false);
		}

		/// <summary>Answers a child's search with the control of that name on this control's form, or null</summary>
		protected object OnObjectSearch ( object sender, string name )
		{
			Form form = FindForm ();
			if (form == null)
				return null;
			// The search takes in nested controls. If several share the name, the first found
			// wins.
			System.Windows.Forms.Control[] found = form.Controls.Find (name, true);
			return found.Length > 0 ? found[0] : null;
		}

		protected override void OnPaint ( PaintEventArgs e )
		{
			// A system paint always redraws the background as well.
			Repaint (true, e.Graphics);
			base.OnPaint (e);
		}

		protected override void OnResize ( EventArgs e )
		{
			resized = true;
			// Worked out before base.OnResize so Resize handlers already see the new
			// DisplayRectangle.
			CalculateDisplayRectangle ();
			base.OnResize (e);
			Invalidate ();
		}

		protected override void OnBackColorChanged ( EventArgs e )
		{
			// A SolidBrush keeps the colour it was made with, so it is replaced, and the old one
			// is released first.
			backBrush.Dispose ();
			backBrush = new SolidBrush (BackColor);
			base.OnBackColorChanged (e);
		}

		public abstract void Connect ();
		public abstract void Disconnect ();
	}
}
