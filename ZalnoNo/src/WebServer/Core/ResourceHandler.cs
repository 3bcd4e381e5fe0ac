/*
 * Serves files embedded as manifest resources in the Location's ResourceAssembly, and throws an
 * HttpException with SERVER_ERROR when none is configured. The assembly file's last write time
 * serves as the modification time of every resource.
 */
using System;
using System.Reflection;
using System.IO;

namespace ZalnoNo.WebServer.Core
{
  internal sealed class ResourceHandler: IHandler
  {
    public ResourceHandler(Location location)
    {
    }

    void IHandler.Handle(RequestData Request)
    {
      Location location = Request.Location;
      Assembly resAssembly = location.ResourceAssembly;
      if (resAssembly == null) {
        throw new System.Web.HttpException (Err.SERVER_ERROR, "ResourceAssembly not configured");
      }

      FileInfo assemblyInfo = new FileInfo (resAssembly.Location);

      // When CanSkipIfModifiedSince returns true, this method sends nothing itself.
      if (!Request.CanSkipIfModifiedSince (assemblyInfo.LastWriteTimeUtc)) {
        string name = location.Namespace;
        // The resource name is Namespace plus PathInfo with slashes turned into dots: Namespace
        // "Res" with PathInfo "/img/a.png" gives "Res.img.a.png".
        if (Request.PathInfo.Length > 0) {
          name += Request.PathInfo.Replace ('/', '.');
        }
        Stream resource = resAssembly.GetManifestResourceStream (name);
        if (resource != null) {
          Request.SetLastModified (assemblyInfo.LastWriteTimeUtc);
          Request.SetContentLength (resource.Length);
          Request.SendHeaders ();
          Request.SendStream (resource, 0, resource.Length);
        }
        else {
          Request.SendError (Err.NOT_FOUND);
        }
      }
    }

    void IHandler.DoAction (HandlerAction action)
    {
    }
  }
}
