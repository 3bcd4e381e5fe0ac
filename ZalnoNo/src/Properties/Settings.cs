/*
 * Holds the server's application-scoped settings, each with its default in its attribute. A single
 * shared instance is exposed through Default, and every property reads its value through the
 * settings indexer.
 */
using System.Configuration;

namespace ZalnoNo.Properties
{
	/// <summary>
	/// The server's settings: defaults here, overridden by the settings element of config.xml
	/// (Configuration.ReadSettings).
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so that threads can read it concurrently.
		/// </summary>
		private static readonly Settings _default = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return _default; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("ZalnoNo")]
		public string serverName
		{
			get { return (string)this["serverName"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("http://localhost/")]
		public string startUrl
		{
			get { return (string)this["startUrl"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("30000")]
		public int headerTimeout
		{
			get { return (int)this["headerTimeout"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("30000")]
		public int authenticationTimeout
		{
			get { return (int)this["authenticationTimeout"]; }
		}

		[ApplicationScopedSetting, DefaultSettingValue("-1")]
		public int executionTimeout
		{
			get { return (int)this["executionTimeout"]; }
		}

		/// <summary>
		/// The keep-alive test expects a false value here to add "Connection: close" to responses
		/// and to close the connection.
		/// </summary>
		[ApplicationScopedSetting, DefaultSettingValue("True")]
		public bool keepAlive
		{
			get { return (bool)this["keepAlive"]; }
		}
	}
}
