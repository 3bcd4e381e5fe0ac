using System.Collections.Specialized;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// The names of the restrictions that a discover request type takes.
	/// </summary>
	public class MetaRestrictions : StringCollection
	{
	}
}
