/*
 * Declares three internal members, Key, Value and IsEditable, valued 0 to 2.
 */
namespace GarraNor
{
	internal enum AttributesEnum
	{
		Key,
		Value,
		IsEditable
	}
}
