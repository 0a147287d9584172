using System;
using System.Collections;
using System.ComponentModel;

namespace CyveDex.Controls
{
	/// <summary>
	/// A part of a control (scale, trace, cursor): tells the control when a property changes, asks it for named objects.
	/// </summary>
	public abstract class Part
	{
		public event PropertyChangedEventHandler	PropertyChanged;
		public event ObjectSearchEventHandler		ObjectSearch;

		protected void OnPropertyChanged ( string name )
		{
			if (PropertyChanged != null)
				PropertyChanged (this, new PropertyChangedEventArgs (name));
		}
	}

	/// <summary>
	/// A collection of parts that passes its parts' events on.
	/// </summary>
	public abstract class PartCollection : CollectionBase
	{
		public event PropertyChangedEventHandler	PropertyChanged;
		public event ObjectSearchEventHandler		ObjectSearch;

		protected override void OnInsertComplete ( int index, object value )
		{
			((Part) value).PropertyChanged += new PropertyChangedEventHandler (OnItemPropertyChanged);
			((Part) value).ObjectSearch += new ObjectSearchEventHandler (OnItemObjectSearch);
		}

		protected override void OnRemoveComplete ( int index, object value )
		{
			((Part) value).PropertyChanged -= new PropertyChangedEventHandler (OnItemPropertyChanged);
			((Part) value).ObjectSearch -= new ObjectSearchEventHandler (OnItemObjectSearch);
		}

		protected void OnItemPropertyChanged ( object sender, PropertyChangedEventArgs e )
		{
			if (PropertyChanged != null)
				PropertyChanged (sender, e);
		}

		private object OnItemObjectSearch ( object sender, string name )
		{
			return (ObjectSearch != null) ? ObjectSearch (sender, name) : null;
		}
	}
}
