namespace GarraNor
{
	/// <summary>
	/// Declares a single internal member, add, whose value is 0.
	/// </summary>
	internal enum NodeEnum
	{
		add
	}
}
