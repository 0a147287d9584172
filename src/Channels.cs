using System;

namespace CyveDex.Channels
{
	/// <summary>A source of values; the program that uses the controls hands channels in.</summary>
	public interface IChannel
	{
		CyveDex.Values.Double Value { get; set; }
		event EventHandler ValueChanged;
	}

	/// <summary>A channel that describes itself.</summary>
	public interface IInfoChannel : IChannel
	{
		string ToolTip { get; }
	}

	/// <summary>A channel whose values lie within a range.</summary>
	public interface INumericChannel : IInfoChannel
	{
		double Minimum { get; }
		double Maximum { get; }
	}
}
