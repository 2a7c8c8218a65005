namespace GarraNor
{
	/// <summary>
	/// Lists ten public categories, Document through Web, valued 0 to 9 in order.
	/// </summary>
	public enum Category
	{
		Document,
		Music,
		Image,
		Video,
		Other,
		Application,
		System,
		Pdf,
		Compressed,
		Web
	}
}
