/*
 * Builds a web server's runtime objects from an XML configuration in the urn:webserver-schema
 * namespace and controls their lifecycle. Configure accepts a file, a stream or an XmlDocument,
 * resets all tables, then reads map, listener, settings and user elements in that order. Listeners
 * and location trees are created lazily and shared by key through _listeners and _maps, and each
 * new tree's root location gets the single Authenticator that user elements fill. Start publishes
 * the instance in the current AppDomain's data slot so GetConfiguration can find it, then passes
 * Start to each listener. Stop, Pause and Continue pass their action the same way, and Stop also
 * clears the slot.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace ZalnoNo.WebServer.Core
{
public sealed class Configuration : MarshalByRefObject
{
	/// <summary>
	/// Bound to the prefix w in Configure; every XPath query selects elements in this namespace, so
	/// elements outside it are not read.
	/// </summary>
	private static readonly string _ns = "urn:webserver-schema";
	/// <summary>
	/// Key of the AppDomain data slot holding the started instance; Start and GetConfiguration use
	/// it to allow one configuration per domain.
	/// </summary>
	private static readonly string _domainKey = ".configuration";
	/// <summary>
	/// Tree name used when a map element has no name attribute, and the default handler of each new
	/// listener.
	/// </summary>
	private static readonly string _defaultKey = "default";
	/// <summary>
	/// _maps holds location trees by map name, _listeners holds TcpListener by ushort port and
	/// _loggers holds request loggers by file name; Configure(XmlDocument) replaces all three.
	/// </summary>
	private Hashtable _maps;
	private Hashtable _listeners;
	private Hashtable _loggers;
	private Authenticator _authenticator;
	private ValidationType _validationType;
	/// <summary>
	/// Set in Configure(XmlDocument); GetAttr and every Read method query through it, so they only
	/// work once a document has been loaded.
	/// </summary>
	private XmlNamespaceManager _nsmgr;
	
	public Configuration()
	{
		_maps = new Hashtable();
		_listeners = new Hashtable();
		_loggers = new Hashtable();
		_authenticator = new Authenticator();
		_validationType = ValidationType.None;
	}
	
	/// <summary>
	/// Returns null when nothing has been started in this domain, or after Stop cleared the slot;
	/// Start relies on that null to refuse a second start.
	/// </summary>
	public static Configuration GetConfiguration()
	{
		return (Configuration)AppDomain.CurrentDomain.GetData(_domainKey);
	}
	
	internal void StartInDomain(AppDomain domain)
	{
		domain.SetData(_domainKey, this);
	}
	
	
	/// <summary>
	/// Creates the listener for a port on first use; two listener elements with the same port share
	/// and both configure one listener.
	/// </summary>
	private TcpListener GetListener(ushort port)
	{
		TcpListener listener = _listeners[port] as TcpListener;
		
		if (listener == null) {
			listener = new TcpListener();
			listener.Port = port;
			VHostHandler host = new VHostHandler();
			// Gives every listener the 'default' tree, so it serves something even without vhost
			// or map attributes.
			host.SetDefaultHandler(this.GetLocationTree(_defaultKey));
			listener.Handler = host;
			_listeners[port] = listener;
		}
		return listener;
	}
	
	/// <summary>
	/// The root location is fetched as soon as a tree is created, so the authenticator is attached
	/// before any location element of the map is read.
	/// </summary>
	private LocationTree GetLocationTree(string name)
	{
		LocationTree map = _maps[name] as LocationTree;
		if (map == null) {
			map = new LocationTree();
			map.Name = name;
			_maps[name] = map;
			Location l = map.GetLocation("/");
			l.Authenticator = _authenticator;
		}
		
		return map;
	}
	
	/// <summary>
	/// The name 'none' yields null and leaves the location without a logger; otherwise loggers are
	/// shared per file name, so locations naming the same log file write through one RequestLogger.
	/// </summary>
	private IHandler GetLogger(string name)
	{
		if (name == "none")
			return null;
		
		IHandler handler = _loggers[name] as IHandler;
		if (handler == null) {
			handler = new RequestLogger(name);
			_loggers[name] = handler;
		}
		
		return handler;
	}
	
	/// <summary>
	/// The file is opened read-only with FileShare.Read and is closed in finally, even if parsing
	/// or configuring throws.
	/// </summary>
	public void Configure(string fileName)
	{
		
		FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
		try {
			this.Configure(fs);
		}
		finally {
			fs.Close();
		}
	}
	
	/// <summary>
	/// Only Configure(Stream) reads this, so it must be set before that call to take effect.
	/// </summary>
	public ValidationType ValidationType
	{
		get {
			return this._validationType;
		}
		set {
			this._validationType = value;
		}
	}
	/// <summary>
	/// Validation errors and warnings are only written to the console; because a handler is
	/// attached, loading continues instead of throwing.
	/// </summary>
	void ValidationCallBack(object sender, ValidationEventArgs vargs) 
	{
		Console.WriteLine("Validation Error: {0}", vargs.Message);
  	}	
	
	public void Configure(Stream fs)
	{
		XmlReaderSettings settingsReader = new XmlReaderSettings();
		settingsReader.ProhibitDtd = false;
		settingsReader.ValidationType = this._validationType;
		
		// Without validation the resolver is removed, so external references in the document are
		// not resolved; with validation it is kept so schemaLocation references can be processed.
		if (this._validationType == ValidationType.None)
		{
			settingsReader.XmlResolver = null;
		}
		else
		{
			settingsReader.ValidationFlags = 	  
			  	XmlSchemaValidationFlags.ProcessInlineSchema |
			    XmlSchemaValidationFlags.ProcessSchemaLocation | 			
			  	XmlSchemaValidationFlags.ReportValidationWarnings;
			settingsReader.ValidationEventHandler += new ValidationEventHandler(this.ValidationCallBack);
		}
		
		XmlReader xmlreader = XmlReader.Create(fs, settingsReader);
		XmlDocument doc = new XmlDocument();
		doc.Load(xmlreader);
		this.Configure(doc);
		xmlreader.Close();
	}
	
	public void Configure(XmlDocument doc)
	{
		// A new namespace manager is built over this document's name table on every call.
		this._nsmgr = new XmlNamespaceManager(doc.NameTable);
		this._nsmgr.AddNamespace("w", _ns);
		
		// The old listeners, maps, loggers and users are only dropped from these tables here;
		// nothing is stopped.
		_maps = new Hashtable();
		_listeners = new Hashtable();
		_loggers = new Hashtable();
		_authenticator = new Authenticator();
		// The // query finds the configuration element anywhere in the document, and the first one
		// in document order is used.
		XmlNode node = doc.DocumentElement.SelectSingleNode("//w:configuration", this._nsmgr);
		if (node == null)
			throw new XmlException("invalid configuration");
		
		ReadConfiguration(node);
	}
	
	/// <summary>
	/// Each line's first token is a MIME type and the remaining tokens are extensions mapped to it,
	/// so 'text/html html htm' maps both html and htm to text/html. Lines with fewer than two
	/// tokens, including blank ones, are skipped, and a later line overwrites an extension set
	/// earlier. The stream must report its Length, and its whole content is decoded as UTF-8 at
	/// once.
	/// </summary>
	internal static void ParseMimetypeMap(StringDictionary map, Stream stream)
	{
		byte[] buffer = new byte[stream.Length];
		stream.Read(buffer, 0, buffer.Length);
		StringReader reader = new StringReader(Encoding.UTF8.GetString(buffer));
		string line;
		// Tokens are split on commas, spaces and tabs, so 'image/jpeg jpg,jpeg' reads like
		// 'image/jpeg jpg jpeg'.
		char[] delimiters = ", \t".ToCharArray();
		while ((line = reader.ReadLine()) != null) {
			string[] tokens = line.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
			if (tokens.Length > 1) {
				for (int i = 1; i < tokens.Length; i++) {
					map[tokens[i]] = tokens[0];
				}
			}
		}
	}
	
	
	/// <summary>
	/// With no listener elements configured, this does nothing.
	/// </summary>
	private void DoAction(HandlerAction action)
	{
		foreach (TcpListener listener in _listeners.Values)
			listener.DoAction(action);
	}
	
	/// <summary>
	/// The instance is published before the listeners start, so GetConfiguration already returns it
	/// while they start.
	/// </summary>
	public void Start()
	{
		if (Configuration.GetConfiguration() != null)
			throw new Exception("Can start only one configuration per domain");
		
		this.StartInDomain(AppDomain.CurrentDomain);
		this.DoAction(HandlerAction.Start);
	}
	
	/// <summary>
	/// Listeners are stopped before the slot is cleared; after that, Start may be called again in
	/// this domain.
	/// </summary>
	public void Stop()
	{
		DoAction(HandlerAction.Stop);
		
		AppDomain.CurrentDomain.SetData(_domainKey, null);
	}
	
	public void Pause()
	{
		DoAction(HandlerAction.Pause);
	}
	
	public void Continue()
	{
		DoAction(HandlerAction.Continue);
	}
	
	/// <summary>
	/// Returns the startUrl setting, which a settings element may have overwritten during
	/// Configure.
	/// </summary>
	public string GetStartUrl()
	{
		return Properties.Settings.Default.startUrl;
	}
	
	#region XML processing
	
	/// <summary>
	/// Returns false with value null when an optional attribute is absent, and throws an
	/// XmlException naming the attribute and element when a required one is absent. The unprefixed
	/// query matches only attributes without a namespace.
	/// </summary>
	private bool GetAttr(XmlNode node, string name, out string value, bool required)
	{
		XmlAttribute a = node.SelectSingleNode("@" + name, _nsmgr) as XmlAttribute; 
		if (a == null) {
			if (required)
				throw new XmlException(string.Format("Missing attribute '{0}' in {1} element", name, node.Name));
			
			value = null;
			return false;
		}
		
		value = a.Value;
		return true;
	}
	
	/// <summary>
	/// Relative paths resolve against the process's current directory, not against the
	/// configuration file's folder.
	/// </summary>
	private string TranslatePath(string fileName)
	{
		return Path.GetFullPath(fileName); 
	}
	
	/// <summary>
	/// Users are read last and added to the authenticator that the trees created by maps and
	/// listeners already share.
	/// </summary>
	private void ReadConfiguration(XmlNode node)
	{
		foreach (XmlNode n in node.SelectNodes("w:map", this._nsmgr))
			ReadMap(n);
		
		foreach (XmlNode n in node.SelectNodes("w:listener", this._nsmgr))
			ReadListeners(n);
		
		foreach (XmlNode n in node.SelectNodes("w:settings", this._nsmgr))
			ReadSettings(n);
		
		foreach (XmlNode n in node.SelectNodes("w:user", this._nsmgr))
			ReadUser(n);
	}

	/// <summary>
	/// A map without a name adds to the 'default' tree, and several map elements with the same name
	/// merge into one tree.
	/// </summary>
	private void ReadMap(XmlNode node)
	{
		string name;
		if (!GetAttr(node, "name", out name, false)) {
			name = _defaultKey;
		}
		
		LocationTree map = GetLocationTree(name);
		
		foreach (XmlNode n in node.SelectNodes("w:location", this._nsmgr))
			ReadLocation(n, map);
	}
	
	/// <summary>
	/// A listener without a port uses 80; ushort.Parse throws on non-numbers or on values outside 0
	/// to 65535.
	/// </summary>
	private void ReadListeners(XmlNode node)
	{
		string s;
		TcpListener l;
	
		if (GetAttr(node, "port", out s, false)) {
			l = GetListener(ushort.Parse(s));
		}
		else {
			l = GetListener(80);
		}
		
		string certFile = "";
		string certPass = "";
		// Attributes are matched by local name, and unknown ones are ignored here, unlike in
		// ReadLocation.
		foreach (XmlAttribute a in node.Attributes) {
			switch(a.LocalName) {
				case "ipAddress":
					// 'any' binds all interfaces and 'localhost' binds the IPv4 loopback; any
					// other value must parse as an IP address or Parse throws.
					if (a.Value == "any")
						l.IPAddress = System.Net.IPAddress.Any;
					else if (a.Value == "localhost")
						l.IPAddress = System.Net.IPAddress.Loopback;
					else 
						l.IPAddress = System.Net.IPAddress.Parse(a.Value);
					break;
				case "map":
					// Replaces the listener's VHostHandler with a plain tree, so a listener with a
					// map attribute must have no vhost children, or the cast at the end of this
					// method throws.
					l.Handler = GetLocationTree(a.Value);
					break;
				case "sslCertificateFile":
					certFile = TranslatePath(a.Value);
					break;
				case "sslCertificatePassword":
					certPass = a.Value;
					break;
				case "clientCertificateRequired":
					l.ClientCertificateRequired = bool.Parse(a.Value);
					break;
			}
		}
		
		// A certificate is loaded only when sslCertificateFile is given; a missing file throws
		// FileNotFoundException, and an absent or empty password loads it without one.
		if (certFile.Length > 0) {
			if (!File.Exists(certFile))
				throw new FileNotFoundException(certFile);
			
			if (certPass.Length > 0) {
				l.Certificate = new X509Certificate2(certFile, certPass);
			}
			else {
				l.Certificate = new X509Certificate2(certFile);
			}
		}
		
		foreach (XmlNode n in node.SelectNodes("w:vhost", this._nsmgr))
			ReadVHost(n, (VHostHandler)l.Handler);
	}
	
	/// <summary>
	/// Both attributes are required. A host of 'any' or '*' replaces the listener's default tree,
	/// and any other name is registered for exact Host header matches.
	/// </summary>
	private void ReadVHost(XmlNode node, VHostHandler vhost)
	{
		string name;
		GetAttr(node, "host", out name, true);
		string map;
		GetAttr(node, "map", out map, true);
			
		LocationTree tree = GetLocationTree(map);
		
		if (name == "any" || name == "*") {
			vhost.SetDefaultHandler(tree);
		}
		else {
			vhost.SetHandler(name, tree);
		}
	}
	
	/// <summary>
	/// Steps run in document order, so a 'clear' followed by 'add index.htm' leaves only index.htm;
	/// any other action throws XmlException.
	/// </summary>
	private void ReadCollection(XmlNode node, StringCollection collection)
	{
		string action;
		GetAttr(node, "action", out action, true);
		if (action == "clear"){
			collection.Clear();
			return;
		}
		
		string value;
		if (action == "add") {
			GetAttr(node, "value", out value, true);
			collection.Add(value);	
			return;
		}
		
		if (action == "remove") {
			GetAttr(node, "value", out value, true);
			collection.Remove(value);
			return;
		}
		
		throw new XmlException(string.Format("Unknown action '{0}' in {1} element", action, node.Name));
	}
	
	/// <summary>
	/// Follows the same rules as ReadCollection, except that add throws when the key already
	/// exists, because StringDictionary.Add rejects duplicates.
	/// </summary>
	private void ReadDictionary(XmlNode node, StringDictionary dict)
	{
		string action;
		GetAttr(node, "action", out action, true);
		if (action == "clear") {
			dict.Clear();
			return;
		}
		
		string key;
		if (action == "add") {
			GetAttr(node, "key", out key, true);
			string value;
			GetAttr(node, "value", out value, true);
			dict.Add(key, value);		
			return;
		}
		
		if (action == "remove") {
			GetAttr(node, "key", out key, true);
			dict.Remove(key);
			return;
		}
		
		throw new XmlException(string.Format("Unknown action '{0}' in {1} element", action, node.Name));	
	}
	
	
	/// <summary>
	/// The required virtualPath must start with '/'. Attributes are applied first, then child
	/// indexPages, aspExtensions and mimeTypes elements edit the resulting values.
	/// </summary>
	private void ReadLocation(XmlNode node, LocationTree map)
	{
		string physicalPath = null;
		string virtualPath;
		
		GetAttr(node, "virtualPath", out virtualPath, true);
		if (!virtualPath.StartsWith("/"))
			throw new Exception("virtualPath must start with a '/'");
		Location loc = map.GetLocation(virtualPath);
		loc.ConfigXML = node; // keep config xml
		
		// Every attribute here must be known; virtualPath is listed only so the default case does
		// not reject it.
		foreach (XmlAttribute a in node.Attributes) {
			switch(a.LocalName) {
				case "physicalPath":
					physicalPath = null;
					// 'none' clears the physical path. Any other value is made absolute and must
					// name an existing directory or file, or DirectoryNotFoundException is thrown.
					if (a.Value != "none") {
						physicalPath = TranslatePath(a.Value);
						if (!Directory.Exists(physicalPath) && !File.Exists(physicalPath))
							throw new DirectoryNotFoundException(physicalPath);
					}
					loc.PhysicalPath = physicalPath;
					break;
				case "allowBrowse":
					loc.AllowBrowse = bool.Parse(a.Value);
					break;
				case "allowGET":
					loc.AllowGET = bool.Parse(a.Value);
					break;
				case "allowPOST":
					loc.AllowPOST = bool.Parse(a.Value);
					break;
				case "allowPUT":
					loc.AllowPUT = bool.Parse(a.Value);
					break;
				case "allowDELETE":
					loc.AllowDELETE = bool.Parse(a.Value);
					break;
				case "requireSSL":
					loc.RequireSSL = bool.Parse(a.Value);
					break;	
				case "requireUser":
					loc.RequireUser = a.Value;	
					break;
				case "requireGroup":
					loc.RequireGroup = a.Value;	
					break;
				case "namespace":
					loc.Namespace = a.Value;
					break;
				case "assembly":
					// The assembly is loaded at configuration time, so a bad name fails Configure
					// rather than a later request.
					loc.ResourceAssembly = Assembly.Load(new AssemblyName(a.Value));
					break;
				case "redirect":
					loc.Redirect = a.Value;
					break;
				case "handler":
					// An unrecognised handler name leaves the location's handler unchanged and
					// raises no error.
					switch(a.Value) {
						case "aspx":
							loc.Handler = new AspDotNETHandler(loc);
							break;
						case "proxy":
							loc.Handler = new ProxyHandler(loc);
							break;
						case "resource":
							loc.Handler = new ResourceHandler(loc);
							break;
						case "zip":
							loc.Handler = new ZipHandler(loc);
							break;
						case "php":
							loc.Handler = new PHPHandler(loc);
							break;
						case "default":
							loc.Handler = new DefaultHandler(loc);
							break;  
					}
					break;
				case "appID":
					loc.AppID = a.Value;
					break;
				// The parsed file replaces the location's MIME types, and a mimeTypes child
				// element then edits a copy of this result.
				case "mimetypesFile":
					string mimetypesFile = TranslatePath(a.Value);
					FileStream mf = new FileStream(mimetypesFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					StringDictionary dict = new StringDictionary();
					ParseMimetypeMap(dict, mf);
					mf.Close();
					loc.MimeTypes = dict;
					break;	
				case "prefix":
					loc.Prefix = a.Value;
					break;
 				case "logFile":
					loc.Logger = GetLogger(a.Value);
					break;
				case "virtualPath":
					break;
				default:
					throw new XmlException(string.Format("Unknown attribute '{0}' in location element", a.Name));
			}
		}
		
		XmlNodeList nl;
		// Each child list starts from a copy of the location's current entries, so add and remove
		// adjust them instead of starting empty; the copy is assigned only after all steps
		// succeed.
		nl = node.SelectNodes("w:indexPages", this._nsmgr);
		if (nl.Count > 0) {
			StringCollection col = new StringCollection();
			foreach (string s in loc.IndexPages) {
				col.Add(s);
			}	
			
			foreach (XmlNode n in nl)
				ReadCollection(n, col);
			
			loc.IndexPages = col;
		}
		
		nl = node.SelectNodes("w:aspExtensions", this._nsmgr);
		if (nl.Count > 0) {
			StringCollection col = new StringCollection();
			foreach (string s in loc.AspExtensions) {
				col.Add(s);
			}	
			
			foreach (XmlNode n in nl)
					ReadCollection(n, col);
			
			loc.AspExtensions = col;
		}
		
		nl = node.SelectNodes("w:mimeTypes", this._nsmgr);
		if (nl.Count > 0) {
			StringDictionary dict = new StringDictionary();
			foreach (DictionaryEntry de in loc.MimeTypes) {
				dict.Add((string)de.Key, (string)de.Value);
			}
			
			foreach (XmlNode n in nl)
				ReadDictionary(n, dict);
			
			loc.MimeTypes = dict;
		}
		
	}
	
	/// <summary>
	/// A name is required, the password is optional, and groups is split on commas and spaces, so
	/// 'admin, web' adds the roles admin and web.
	/// </summary>
	private void ReadUser(XmlNode node)
	{
		string name;
		GetAttr(node, "name", out name, true);
		
		Authenticator.User user = new Authenticator.User(name);
		
		string s;
		if (GetAttr(node, "password", out s, false)) {
			user.Password = s;
		}
		
		string g;
		if (GetAttr(node, "groups", out g, false)) {
			char[] seps = new char[]{',', ' '};
			foreach (string role in g.Split(seps, StringSplitOptions.RemoveEmptyEntries)) {
				user.AddRole(role);
			}
		}
		
		this._authenticator.AddUser(user);
	}
	
	/// <summary>
	/// Only attributes that name a declared int, bool or string setting are applied, and Parse
	/// throws on bad values; unknown names and other types are ignored. Changes affect
	/// Properties.Settings.Default for the whole AppDomain, and Connection reads its timeouts and
	/// keepAlive from there when each connection is constructed.
	/// </summary>
	private void ReadSettings(XmlNode node)
	{
		Properties.Settings settings = Properties.Settings.Default;
	
		foreach (XmlAttribute a in node.Attributes) {
			string name =  a.LocalName;
			System.Configuration.SettingsProperty p = settings.Properties[name];
			if (p != null) {
				if (p.PropertyType == typeof(int)) {
					settings[name] = int.Parse(a.Value);
				}
				else if (p.PropertyType == typeof(bool)) {
					settings[name] = bool.Parse(a.Value);
				}
				else if (p.PropertyType == typeof(string)) {
					settings[name] = a.Value;
				}
			}
		}
	}	
	#endregion
	
	public override object InitializeLifetimeService()
	{
		return null; //allow this object to live forever
	}
}
}
