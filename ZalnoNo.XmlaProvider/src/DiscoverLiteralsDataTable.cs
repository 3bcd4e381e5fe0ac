using System.Data;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// The DISCOVER_LITERALS rowset: one row per literal of the data source.
	/// </summary>
	public class DiscoverLiteralsDataTable : DataTable
	{
		public DiscoverLiteralsDataTable()
		{
			Columns.Add("LiteralName", typeof(string));
			Columns.Add("LiteralValue", typeof(string));
			Columns.Add("LiteralInvalidChars", typeof(string));
			Columns.Add("LiteralInvalidStartingChars", typeof(string));
			Columns.Add("LiteralMaxLength", typeof(int));
		}

		public void AddRow(string name, string value, string invalidChars, string invalidStartingChars, int maxLength)
		{
			Rows.Add(name, value, invalidChars, invalidStartingChars, maxLength);
		}
	}
}
