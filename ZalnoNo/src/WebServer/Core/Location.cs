/*
 * A node in the tree of virtual paths. It holds per-location settings in a property bag whose
 * unset entries are looked up in the parent, so a setting applies to a whole subtree until a
 * descendant overrides it. SetParent links a node into its parent's children and computes its
 * virtual path and depth. PhysicalPath and Namespace are derived from the parent by appending the
 * node's name. DeterminePathInfo maps a request URI onto the file system below the physical path,
 * splitting it into file path, translated path and path info while keeping the result inside the
 * base directory. DoAction passes lifecycle actions down the tree to each location's own handler
 * and logger.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace ZalnoNo.WebServer.Core
{
  internal sealed class Location : MarshalByRefObject
  {
    private Location _parent;
    private Hashtable _children;
    /// <summary>
    /// Holds only values set on this node; anything missing is read from ancestors by GetProperty.
    /// </summary>
    private Hashtable _values;
    private string _name;
    private string _virtualPath;
    private string _redirect;
    /// <summary>
    /// Depth in the tree: 0 for the root, the parent's level plus one otherwise. DeterminePathInfo
    /// uses it to skip URI segments.
    /// </summary>
    private int _level;
    private string _appID;
    private bool _isFile;

    public Location(Location parent, string name, bool isFile)
    {
      _name = name;
      _isFile = isFile;

      _children = new Hashtable();
      _values = new Hashtable();

      SetParent(parent);
    }

    // Standard overrides

    public override string ToString()
    {
      return _virtualPath;
    }

    // Property Bag

    enum LocationProperty
    {
      PhysicalPath,
      Namespace,
      ResourceAssembly,

      AllowBrowse,
      AllowGET,
      AllowPOST,
      AllowPUT,
      AllowDELETE,

      ContentTypes,
      IndexPages,
      AspExtensions,

      Authenticator,

      Prefix,
      RequireSSL,
      RequireUser,
      RequireGroup,

      Handler,
      Logger,

      ConfigXML
    }

    private void SetProperty(LocationProperty name, Object value)
    {
      // Storing null makes GetProperty treat the entry as unset, so the value is inherited from
      // the parent again.
      _values[name] = value;
    }

    private Object GetProperty(LocationProperty name)
    {
      // Walks toward the root until a non-null value appears. For example, AllowPUT set true on
      // "/a/" is seen by "/a/b/c/" unless "/a/b/" sets it itself.
      Object value = _values[name];
      if (value == null && Parent != null)
        value = Parent.GetProperty(name);
      return value;
    }

    private bool GetBool(LocationProperty name, bool defaultValue)
    {
      Object value = GetProperty(name);
      if (value == null)
        return defaultValue;
      // The typed setters store only bools under the keys read here, so the cast matches.
      return (bool) value;
    }

    private String GetString(LocationProperty name, String defaultValue)
    {
      // A missing value or one of another type yields defaultValue.
      string value = GetProperty(name) as string;
      if (value == null)
        return defaultValue;
      return value;
    }

    private XmlNode GetXmlNode(LocationProperty name, XmlNode defaultValue)
    {
      XmlNode value = GetProperty(name) as XmlNode;
      if (value == null)
        return defaultValue;
      return value;
    }

    private StringCollection GetStringCollection(LocationProperty name, StringCollection defaultValue)
    {
      StringCollection value = GetProperty(name) as StringCollection;
      if (value == null)
        return defaultValue;
      return value;
    }

    private StringDictionary GetStringDictionary(LocationProperty name, StringDictionary defaultValue)
    {
      StringDictionary value = GetProperty(name) as StringDictionary;
      if (value == null)
        return defaultValue;
      return value;
    }

    // Invoke HandlerAction on handlers.

    public void DoAction(HandlerAction action)
    {
      // Do recursively on all children.

      foreach (Location child in Children.Values)
        child.DoAction(action);

      // Send action to handlers and logger

      IHandler handler = _values[LocationProperty.Handler] as IHandler;

      // The handler is read from _values rather than GetProperty, so each handler gets the action
      // once, from the node where it was set, not once for every descendant that inherits it.
      // Children receive the action before this node.
      if (handler != null)
        handler.DoAction(action);

      IHandler logger = _values[LocationProperty.Logger] as IHandler;

      if (logger != null)
        logger.DoAction(action);
    }

    public bool CheckAccess(LocationPermission permission, RequestData Request)
    {
      switch (permission)
      {
        case LocationPermission.GET: return AllowGET;
        case LocationPermission.POST: return AllowPOST;
        case LocationPermission.BROWSE: return AllowBrowse;
        case LocationPermission.PUT: return AllowPUT;
        case LocationPermission.DELETE: return AllowDELETE;
      }

      // LocationPermission.OTHER and any value not listed are refused.
      return false;

    }


    // ---------------------------------------------------------------
    // Property access
    //
    // Simple properties - instance value overrides parent value.
    // If neither instance nor parent is set, use global default.
    // ---------------------------------------------------------------

    // Authentication

    public bool RequireSSL
    {
      get   { return GetBool(LocationProperty.RequireSSL, false); }
      set   { SetProperty(LocationProperty.RequireSSL, value); }
    }

    public string RequireUser
    {
      get { return GetString(LocationProperty.RequireUser, ""); }
      set { SetProperty(LocationProperty.RequireUser, value); }
    }

    public string RequireGroup
    {
      get { return GetString(LocationProperty.RequireGroup, ""); }
      set { SetProperty(LocationProperty.RequireGroup, value); }
    }

    public string Prefix
    {
      get { return GetString(LocationProperty.Prefix, ""); }
      set { SetProperty(LocationProperty.Prefix, value); }
    }

    // Access

    public bool AllowBrowse
    {
      get   { return GetBool(LocationProperty.AllowBrowse, false); }
      set   { SetProperty(LocationProperty.AllowBrowse, value); }
    }

    public bool AllowGET
    {
      // GET and POST are allowed by default; browsing, PUT and DELETE must be enabled on this node
      // or an ancestor.
      get   { return GetBool(LocationProperty.AllowGET, true); }
      set   { SetProperty(LocationProperty.AllowGET, value); }
    }

    public bool AllowPOST
    {
      get   { return GetBool(LocationProperty.AllowPOST, true); }
      set   { SetProperty(LocationProperty.AllowPOST, value); }
    }

    public bool AllowPUT
    {
      get   { return GetBool(LocationProperty.AllowPUT, false); }
      set   { SetProperty(LocationProperty.AllowPUT, value); }
    }

    public bool AllowDELETE
    {
      get   { return GetBool(LocationProperty.AllowDELETE, false); }
      set   { SetProperty(LocationProperty.AllowDELETE, value); }
    }

    public IHandler Handler
    {
      get   { return GetProperty(LocationProperty.Handler) as IHandler; }
      set   { SetProperty(LocationProperty.Handler, value); }
    }

    public IHandler Logger
    {
      get   { return GetProperty(LocationProperty.Logger) as IHandler; }
      set   { SetProperty(LocationProperty.Logger, value); }
    }

    public XmlNode ConfigXML
    {
      get   { return GetXmlNode(LocationProperty.ConfigXML, null); }
      set   { SetProperty(LocationProperty.ConfigXML, value); }
    }

    // Content Types

    public StringDictionary MimeTypes
    {
      // Without an own or inherited value, the shared static dictionary itself is returned, so
      // changes to it reach every such location; IndexPages and AspExtensions behave the same way.
      get { return GetStringDictionary(LocationProperty.ContentTypes, _mimeTypes); }
      set { SetProperty(LocationProperty.ContentTypes, value); }
    }

    // Default pages

    public StringCollection IndexPages
    {
      get { return GetStringCollection(LocationProperty.IndexPages, _indexPages); }
      set { SetProperty(LocationProperty.IndexPages, value); }
    }

    // ASP extensions

    public StringCollection AspExtensions
    {
      get { return GetStringCollection(LocationProperty.AspExtensions, _aspExtensions); }
      set { SetProperty(LocationProperty.AspExtensions, value); }
    }

    // Name

    public string Name
    {
      get { return _name; }
    }

    // Parent

    public Location Parent
    {
      get   { return _parent; }
      private set { _parent = value; }
    }

    // Level

    public int Level
    {
      get   { return _level; }
      private set { _level = value; }
    }

    // VirtualPath

    public string VirtualPath
    {
      get    { return _virtualPath; }
      private set { _virtualPath = value; }
    }

    // PhysicalPath

    public string PhysicalPath
    {
      get
      {
        // Unlike other properties, the inherited value is extended, not copied: parent "/srv/www"
        // and Name "docs" give "/srv/www/docs". The result is null when no ancestor sets a
        // physical path.
        string value = _values[LocationProperty.PhysicalPath] as string;

        if (value == null && Parent != null)
        {
          value = Parent.PhysicalPath;
          if (value != null)
            value = Path.Combine(value, Name);
        }

        return value;
      }
      set
      {
        SetProperty(LocationProperty.PhysicalPath, value);
      }
    }

    // ResourceAssembly

    public Assembly ResourceAssembly
    {
      get   { return GetProperty(LocationProperty.ResourceAssembly) as Assembly; }
      set   { SetProperty(LocationProperty.ResourceAssembly, value); }
    }

    // Authenticator

    public Authenticator Authenticator
    {
      get   { return GetProperty(LocationProperty.Authenticator) as Authenticator; }
      set   { SetProperty(LocationProperty.Authenticator, value); }
    }

    // Namespace

    public string Namespace
    {
      get
      {
        // Inherited as a dotted name: the root gives "", its child "app" gives "app", and that
        // node's child "pages" gives "app.pages". An explicit value becomes the base for
        // descendants.
        string value = _values[LocationProperty.Namespace] as string;

        if (value == null)
        {
          if (Parent == null)
            value = "";
          else
          {
            value = Parent.Namespace;
            if (value.Length > 0)
              value += ".";
            value += Name;
          }
        }

        return value;
      }
      set
      {
        SetProperty(LocationProperty.Namespace, value);
      }
    }

    // AppID

    public string AppID
    {
      get
      {
        // Without an explicit ID, the hex form of the object's hash code is used; for example 42
        // gives "2a".
        if (_appID != null)
          return _appID;
        else
          return GetHashCode().ToString("x");
      }
      set
      {
        _appID = value;
      }
    }

    // Redirect

    public string Redirect
    {
      get   { return _redirect; }
      set   { _redirect = value; }
    }

    // Children

    public bool IsFile
    {
      get   { return _isFile; }
    }

    public Location GetChild(string key)
    {
      // Null when no child has that name.
      return Children[key] as Location;
    }

    private Hashtable Children
    {
      get   { return _children; }
    }

    // Changing the parent, keeps the Children collections and VirtualPath in synch.

    public void SetParent(Location parent)
    {
      // Detach from the old parent first; Hashtable.Add throws if the new parent already has a
      // child with this name.
      if (Parent != null)
        Parent.Children.Remove(Name);

      Parent = parent;

      if (Parent != null)
      {
        Parent.Children.Add(Name, this);

        string path = Parent.VirtualPath;

        // Examples: under root "/", directory "docs" gives "/docs/"; file "a.txt" under it gives
        // "/docs/a.txt"; a child "x" of that file gives "/docs/a.txt/x/".
        if (Parent.IsFile)
          path += '/';

        path += Name;

        if (!IsFile)
          path += '/';

        VirtualPath = path;

        Level = Parent.Level + 1;
      }
      else
      {
        VirtualPath = "/";

        Level = 0;
      }
    }

    // DeterminePathInfo

    public void DeterminePathInfo(RequestData Request)
    {
      // Determine actual path

      string filePath = "";
      string physicalPath = PhysicalPath;
      string pathInfo = "";

      bool isFile = IsFile;

      // Uri.Segments keep their trailing slash, so "/docs/a.txt/extra" yields "/", "docs/",
      // "a.txt/", "extra", and concatenating segments rebuilds the path.
      string[] segments = Request.Uri.Segments;

      // Only a directory location with a physical path is walked on disk; otherwise every segment
      // beyond the location becomes path info.
      bool traversePath = (!IsFile && physicalPath != null);

      string basePath = null;
      // An empty physical path stands for the current directory; basePath is the full path every
      // result must stay within.
      if (physicalPath != null)
        basePath = Path.GetFullPath(physicalPath.Length == 0 ? "." : physicalPath);

      for (int j = 0; j < segments.Length; j++)
      {
        string segment = Uri.UnescapeDataString(segments[j]);

        // Uri segments with index <= Level have already been
        // used to locate our current location,
        // adding them to the physical path could result in
        // the wrong directory being hit.

        if (j <= Level)
        {
          filePath += segment;
        }
        else if (traversePath)
        {
          string subdir = Path.Combine(physicalPath, segment);

          // A segment that resolves outside basePath, such as "../", ends the walk and is kept as
          // path info instead.
          if (!IsWithin(basePath, subdir))
          {
            pathInfo += segment;
            traversePath = false;
          }
          else if (Directory.Exists(subdir))
          {
            filePath += segment;
            physicalPath = subdir;
          }
          else if (File.Exists(subdir.TrimEnd('/')))
          {
            // The segment's trailing slash is trimmed for the file test. Traversal goes on, so the
            // next segment is combined with a file path, matches neither test and becomes path
            // info.
            filePath += segment;
            physicalPath = subdir;
            isFile = true;
          }
          else
          {
            pathInfo += segment;
            traversePath = false;
          }
        }
        else
        {
          pathInfo += segment;
        }
      }

      // A directory has no path info, so the remainder is appended to both paths. For a file, a
      // trailing slash moves into path info: with location "/docs/" at level 1 and URI
      // "/docs/a.txt/extra", file path "/docs/a.txt/" becomes "/docs/a.txt" and path info becomes
      // "/extra".
      if (!isFile)
      {
        filePath += pathInfo;

        if (physicalPath != null)
          physicalPath = Path.Combine(physicalPath, pathInfo);

        pathInfo = "";
      }
      else if (filePath.EndsWith("/"))
      {
        pathInfo = "/" + pathInfo;

        filePath = filePath.Substring(0, filePath.Length - 1);

        if (physicalPath != null)
          physicalPath = physicalPath.TrimEnd('/');
      }

      if (physicalPath != null)
      {
        physicalPath = Path.GetFullPath(physicalPath);

        // Checked again after normalizing; a translated path outside basePath is reported as null.
        if (!IsWithin(basePath, physicalPath))
          physicalPath = null;
      }

      Request.FilePath = filePath;
      Request.FilePathTranslated = physicalPath;
      Request.PathInfo = pathInfo;
    }

    /// <summary>
    /// Compares full paths ignoring case, and basePath must already be a full path. The separator
    /// added to the prefix keeps "/srv/www2" from counting as inside "/srv/www".
    /// </summary>
    private static bool IsWithin(string basePath, string candidate)
    {
      string full = Path.GetFullPath(candidate);

      if (string.Equals(full, basePath, StringComparison.OrdinalIgnoreCase))
        return true;

      string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                        ? basePath
                        : basePath + Path.DirectorySeparatorChar;

      return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    // Global defaults

    static readonly StringCollection _indexPages;
    static readonly StringCollection _aspExtensions;
    static readonly StringDictionary _mimeTypes;

    /// <summary>
    /// Defaults for locations where no node in the chain sets its own values; the MIME map is read
    /// from an embedded resource by Configuration.ParseMimetypeMap.
    /// </summary>
    static Location()
    {
      _indexPages = new StringCollection();
      _indexPages.AddRange(new string[] { "index.htm", "index.html", "default.htm", "default.html", "default.aspx", "index.php" });

      _aspExtensions = new StringCollection();
      _aspExtensions.AddRange(new string[] { ".ad",
                                             ".asax",
                                             ".ascx",
                                             ".ashx",
                                             ".asmx",
                                             ".aspx",
                                             ".axd",
                                             ".browser",
                                             ".cd",
                                             ".compiled",
                                             ".config",
                                             ".cs",
                                             ".csproj",
                                             ".dd",
                                             ".exclude",
                                             ".java",
                                             ".jsl",
                                             ".ldb",
                                             ".ldd",
                                             ".lddprototype",
                                             ".ldf",
                                             ".licx",
                                             ".master",
                                             ".mdb",
                                             ".mdf",
                                             ".msgx",
                                             ".refresh",
                                             ".rem",
                                             ".resources",
                                             ".resx",
                                             ".sd",
                                             ".sdm",
                                             ".sdmDocument",
                                             ".sitemap",
                                             ".skin",
                                             ".soap",
                                             ".svc",
                                             ".vb",
                                             ".vbproj",
                                             ".vjsproj",
                                             ".vsdisco",
                                             ".webinfo"
                                           });


      _mimeTypes = new StringDictionary();

      Stream map = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalnoNo.WebServer.Core.Mimetypes.txt");
      Configuration.ParseMimetypeMap(_mimeTypes, map);

    }

    public override object InitializeLifetimeService()
    {
      // A null lease keeps a remoted instance alive for the life of its application domain instead
      // of letting it expire.
      return null;
    }
  }
}
