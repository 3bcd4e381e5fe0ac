/*
 * Runs ASP.NET requests for one Location inside a separate ASP.NET application domain.
 * DoAction(Start) must run first: it stores the AppID and opens the ApplicationManager, and until
 * then GetHost returns null, so requests are answered with SERVICE_UNAVAILABLE. The first request
 * that needs ASP.NET creates an AspDotNETHost through the manager, starts it and raises
 * HostCreated, and later requests reuse that host. DoAction(Stop) shuts the application down,
 * waits for the host to disappear and then closes the manager.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Reflection;
using System.Threading;

namespace ZalnoNo.WebServer.Core
{
  /// <summary>
  /// Created inside the ASP.NET application domain and reached through a remoting proxy.
  /// Registering with HostingEnvironment lets the runtime call Stop when that domain shuts down.
  /// </summary>
  internal sealed class AspDotNETHost: MarshalByRefObject, System.Web.Hosting.IRegisteredObject
  {
    public AspDotNETHost()
    {
    }

    public void Start(Configuration configuration)
    {
      configuration.StartInDomain(AppDomain.CurrentDomain);
      System.Web.Hosting.HostingEnvironment.RegisterObject(this);
      Console.WriteLine("[Appdomain {0} Started]", HostingEnvironment.ApplicationID);
    }

    void System.Web.Hosting.IRegisteredObject.Stop(bool immediate)
    {
      Console.WriteLine("[Appdomain {0} Stopped, Reason={1}]", HostingEnvironment.ApplicationID, HostingEnvironment.ShutdownReason);
      System.Web.Hosting.HostingEnvironment.UnregisterObject(this);
    }

    public void InitiateShutdown()
    {
      HostingEnvironment.InitiateShutdown ();
    }

    public void Handle (RequestData request)
    {
      AspDotNetRequest aspDotNetRequest = new AspDotNetRequest (request);
      HttpRuntime.ProcessRequest (aspDotNetRequest);
    }

    public override object InitializeLifetimeService ()
    {
      // Returning null gives the remoting object an unlimited lease, so the proxy the handler
      // holds does not expire between requests.
      return null;
    }
  }

  internal sealed class AspDotNETHandler:IHandler
  {
    private Location _location;
    private ApplicationManager _manager;
    private string _appID;

    public AspDotNETHandler(Location location)
    {
      _location = location;
    }

    private Location Location
    {
      get
      {
        return _location;
      }
    }

    private ApplicationManager Manager
    {
      get
      {
        return _manager;
      }

      set
      {
        _manager = value;
      }
    }

    private string VirtualPath
    {
      get
      {
        return this.Location.VirtualPath;
      }
    }

    private string PhysicalPath
    {
      get
      {
        return this.Location.PhysicalPath;
      }
    }

    public string AppID
    {
      get
      {
        return _appID;
      }

      set
      {
        _appID = value;
      }
    }

    public System.Web.Hosting.IRegisteredObject CreateRegisteredObject(Type type)
    {
      // failIfExists and throwOnError are both true, so a failed or duplicate creation for the
      // AppID throws instead of returning an object. The virtual path loses its trailing slash:
      // "/app/" becomes "/app", while "/" stays "/".
      return Manager.CreateObject(AppID, type, VirtualPathUtility.RemoveTrailingSlash(VirtualPath), PhysicalPath, true, true);
    }

    public event EventHandler HostCreated;

    /// <summary>
    /// With create false this only looks the host up. With create true it also builds and starts
    /// one when none exists. Returns null whenever Manager is null.
    /// </summary>
    private AspDotNETHost GetHost(bool create)
    {
      if (Manager == null)
      {
        return null;
      }

      Type hostType = typeof(AspDotNETHost);

      AspDotNETHost Host = Manager.GetObject(AppID, hostType) as AspDotNETHost;
      if (Host == null) {
        if (create) {
          // The lookup is repeated under the lock so that two concurrent first requests do not
          // both create a host, which would throw because failIfExists is true.
          lock (this) {
            Host = Manager.GetObject (AppID, hostType) as AspDotNETHost;
            if (Host == null) {
              Host = (AspDotNETHost)CreateRegisteredObject (hostType);
              if (Host != null) {
                Host.Start (Configuration.GetConfiguration ());
                if (HostCreated != null) {
                  HostCreated (this, EventArgs.Empty);
                }
              }
            }
          }
        }
      }

      return Host;
    }

    private void HandleInternal (RequestData Request)
    {
      AspDotNETHost Host = GetHost (true);
      if (Host == null) {
        Request.SendError (Err.SERVICE_UNAVAILABLE);
      }
      else {
        Host.Handle (Request);
      }
    }

    /// <summary>
    /// Non-GET verbs, GETs whose extension is listed in AspExtensions, and GETs for paths that are
    /// neither a file nor a directory all go to ASP.NET. The extension test runs first, so a listed
    /// extension is routed even when the file exists.
    /// </summary>
    void IHandler.Handle (RequestData Request)
    {
      Location location = Request.Location;

      if (Request.Verb != "GET") {
        HandleInternal (Request);
        return;
      }

      string ext = Path.GetExtension (Request.FilePathTranslated);
      if (location.AspExtensions.Contains (ext)) {
        HandleInternal (Request);
        return;
      }

      if (!File.Exists (Request.FilePathTranslated) && !Directory.Exists (Request.FilePathTranslated)) {
        HandleInternal (Request);
        return;
      }
    }

    void IHandler.DoAction (HandlerAction action)
    {
      switch (action) {
      case HandlerAction.Start:
        Assembly thisAssembly = this.GetType().Assembly;
        // Start throws NotSupportedException, naming the file, unless this assembly was loaded
        // from the GAC.
        if (!thisAssembly.GlobalAssemblyCache) {
          throw new NotSupportedException (string.Format ("The assembly {0} should be installed in the GAC.", Path.GetFileName (thisAssembly.Location)));
        }
        this.AppID = this.Location.AppID;
        this.Manager = ApplicationManager.GetApplicationManager ();
        this.Manager.Open ();
        break;

      case HandlerAction.Stop:
        if (this.GetHost (false) != null) {
          Manager.ShutdownApplication (this.AppID);
          // Shutdown happens asynchronously, so the loop polls every 100 ms until the manager no
          // longer returns the host, and only then closes the manager.
          do {
            Thread.Sleep (100);
          } while (this.GetHost (false) != null);
        }
        Manager.Close ();
        Manager = null;
        break;
      }
    }
  }
}
