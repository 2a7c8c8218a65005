namespace GarraNor
{
	/// <summary>
	/// Lists three public statuses, Inserted, Shared and Updated, valued 0 to 2.
	/// </summary>
	public enum NotificationStatus
	{
		Inserted,
		Shared,
		Updated
	}
}
