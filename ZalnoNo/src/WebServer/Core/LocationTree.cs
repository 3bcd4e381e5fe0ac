/*
 * Routes each request through a tree of Location nodes rooted at "/". GetLocation finds or creates
 * the node for a configured virtual path. Handle walks the request path to the deepest existing
 * node, then applies redirects, the SSL rule, path resolution, authentication and the verb-based
 * permission check. It then passes the request to the location's handler and, if that sends
 * nothing, to a default handler. Start and stop actions are forwarded down the tree once per
 * change of state.
 */
using System;


namespace ZalnoNo.WebServer.Core
{
  internal sealed class LocationTree : MarshalByRefObject, IHandler
  {
    private Location _top;
    private IHandler _defaultHandler;

    /// <summary>
    /// Serves only as a base for turning virtual paths into segments; its host plays no part.
    /// </summary>
    private static readonly Uri _rootUri = new Uri("http://localhost/");
    private string _name;
    private int _startCount;

    public LocationTree()
    {
      _top = new Location(null, "", false);
      _defaultHandler = new DefaultHandler(_top);
      _name = "";
    }

    public string Name
    {
      get   { return _name; }
      set   { _name = value; }
    }

    public Location GetLocation(string virtualPath)
    {
      // find path to location, create if not existing...

      Uri uri = new Uri(_rootUri, virtualPath);
      string[] segments = uri.Segments;

      Location location = _top;
      // A path without a trailing slash makes its last node a file: "/docs/a.txt" creates
      // directory "docs" and file "a.txt". Existing nodes keep their IsFile, and segment 0, the
      // root "/", is skipped.
      bool isFile = !virtualPath.EndsWith("/");

      for (int j = 1; j < segments.Length; j++)
      {
        string segment = Uri.UnescapeDataString(segments[j]);

        if (segment.EndsWith("/"))
          segment = segment.Substring(0, segment.Length - 1);

        Location child = location.GetChild(segment);

        if (child == null)
          child = new Location(location, segment, (isFile && j == segments.Length - 1));

        location = child;
      }

      return location;
    }


    void IHandler.Handle(RequestData Request)
    {
      // Locate location

      Uri uri = Request.Uri;
      string[] segments = uri.Segments;

      Location location = _top;

      for (int j = 1; j < segments.Length; j++)
      {
        string segment = Uri.UnescapeDataString(segments[j]);

        if (segment.EndsWith("/"))
          segment = segment.Substring(0, segment.Length - 1);

        Location child = location.GetChild(segment);

        // Stops at the deepest existing node; the remaining segments are left to
        // DeterminePathInfo.
        if (child == null)
          break;

        location = child;
      }

      // uri path must start with name of location we requested, otherwise redirect using trailing slash.

      string realPath = location.VirtualPath;
      string uriPath = Uri.UnescapeDataString(Request.Uri.AbsolutePath);

      // For example "/docs" resolves to node "/docs/", whose path isn't a prefix of the request,
      // so the client is redirected to "/docs/".
      if (!uriPath.StartsWith(realPath))
      {
        Request.SendRedirect(realPath);
        return;
      }

      Request.Location = location;

      // Initialize PathInfo, FilePath

      Request.PathInfo = "";
      Request.FilePath = uriPath;

      // Handle location-based redirect

      if (!String.IsNullOrEmpty(location.Redirect))
      {
        string subdir = Request.FilePath.Substring(realPath.Length);

        // The % in Redirect takes the rest of the path: with Redirect "/new/%" at "/old/",
        // "/old/x.htm" goes to "/new/x.htm". Without %, only the location's own path is redirected
        // and deeper paths get 404.
        if (subdir.Length > 0 && !location.Redirect.Contains("%"))
        {
          Request.SendError(Err.NOT_FOUND);
          return;
        }

        string newLoc = location.Redirect.Replace("%", subdir);

        Request.SendRedirect(newLoc);
        return;
      }

      // Check authentication

      if (location.RequireSSL && !Request.Connection.IsSecure)
      {
        Request.SendError(Err.FORBIDDEN);
        return;
      }

      location.DeterminePathInfo(Request);

      // The realm is the location's virtual path; on failure Authenticate has already sent the
      // challenge.
      if (!location.Authenticator.Authenticate(Request, location.VirtualPath))
        return;

      // Check access

      LocationPermission permission;
      // OPTIONS counts as GET, MKCOL as PUT and PROPFIND as browsing. Any other verb maps to
      // OTHER, which CheckAccess refuses, giving 403.
      switch (Request.Verb)
      {
        case "GET":
        case "OPTIONS":
          permission = LocationPermission.GET;
          break;
        case "PUT":
        case "MKCOL":
          permission = LocationPermission.PUT;
          break;
        case "POST":
          permission = LocationPermission.POST;
          break;
        case "DELETE":
          permission = LocationPermission.DELETE;
          break;
        case "PROPFIND":
          permission = LocationPermission.BROWSE;
          break;
        default:
          permission = LocationPermission.OTHER;
          break;
      }

      if (!location.CheckAccess(permission, Request))
      {
        Request.SendError(Err.FORBIDDEN);
        return;
      }

      // Send to handler

      IHandler handler = location.Handler;

      if (handler != null)
      {
        handler.Handle(Request);

        // If the location's handler sent no headers, the default handler built for the root node
        // answers instead.
        if (Request.HeadersSent)
          return;
      }

      _defaultHandler.Handle(Request);
    }

    void IHandler.DoAction(HandlerAction action)
    {
      DoAction(action);
    }

    private void DoAction(HandlerAction action)
    {
      switch (action)
      {
        default: return;

        case HandlerAction.Start:
          // _startCount only moves between 0 and 1, so repeated Start actions are ignored and one
          // Stop undoes them.
          if (_startCount == 0)
          {
            _top.DoAction(HandlerAction.Start);
            _startCount++;
          }
          break;

        case HandlerAction.Stop:
          if (_startCount > 0)
          {
            _startCount--;
            _top.DoAction(HandlerAction.Stop);
          }
          break;
      }
    }
  }
}
