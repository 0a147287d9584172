namespace CyveDex.Values
{
	/// <summary>
	/// An immutable double value as passed between channels and controls.
	/// </summary>
	public class Double
	{
		private double value;

		public Double ( double value )
		{
			this.value = value;
		}

		/// <summary>Gets the number held</summary>
		public double Value
		{
			get {	return value;	}
		}
	}
}
