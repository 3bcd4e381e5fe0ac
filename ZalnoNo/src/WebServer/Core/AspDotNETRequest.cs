/*
 * Adapts one RequestData and its Connection to HttpWorkerRequest, the interface that
 * HttpRuntime.ProcessRequest drives inside the ASP.NET domain. The Get methods read request
 * fields. The response methods store the status and headers on the RequestData, and each
 * body-writing path sends the headers first if they have not gone out yet. Bodies from memory go
 * straight to the connection, while file bodies are streamed through RequestData.SendStream.
 * Client certificate queries read the request's subject and issuer certificates.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace ZalnoNo.WebServer.Core
{
  internal sealed class AspDotNetRequest: HttpWorkerRequest
  {
    private RequestData _request;
    private Connection _connection;

    public AspDotNetRequest(RequestData request)
    {
      _request = request;
      _connection = request.Connection;
    }

    public override string GetUriPath ()
    {
      return _request.Uri.LocalPath;
    }

    public override string GetQueryString ()
    {
      return _request.GetQueryString (string.Empty);
    }

    public override byte[] GetQueryStringRawBytes ()
    {
      // Built by UTF-8 encoding the decoded query string, so these bytes can differ from the ones
      // the client sent.
      return Encoding.UTF8.GetBytes (GetQueryString());
    }

    public override string GetRawUrl ()
    {
      return _request.Url;
    }

    public override string GetHttpVerbName ()
    {
      return _request.Verb;
    }

    public override string GetHttpVersion ()
    {
      return _request.Proto;
    }

    public override string GetRemoteAddress ()
    {
      return _connection.RemoteIP;
    }

    public override int GetRemotePort()
    {
      return 0;
    }

    /// <summary>
    /// The local address and port come from the host and port of the request URI, not from the
    /// socket.
    /// </summary>
    public override string GetLocalAddress ()
    {
      return _request.Uri.Host;
    }

    public override int GetLocalPort ()
    {
      return _request.Uri.Port;
    }

    public override string GetFilePath()
    {
      return _request.FilePath;
    }

    public override string GetFilePathTranslated()
    {
      return _request.FilePathTranslated;
    }

    public override string GetPathInfo()
    {
      return _request.PathInfo;
    }

    public override string GetAppPath ()
    {
      return HostingEnvironment.ApplicationVirtualPath;
    }

    public override string GetAppPathTranslated()
    {
      return HostingEnvironment.ApplicationPhysicalPath;
    }

    public override byte[] GetPreloadedEntityBody()
    {
      return _request.GetPreloadedEntityBody();
    }

    public override bool IsEntireEntityBodyIsPreloaded()
    {
      return _request.IsEntireEntityBodyPreloaded ();
    }

    public override int ReadEntityBody (byte[] buffer, int size)
    {
      return _request.Read (buffer, 0, size);
    }

    /// <summary>
    /// The runtime passes an index. The static HttpWorkerRequest.GetKnownRequestHeaderName turns
    /// that index into the header name that RequestData looks up.
    /// </summary>
    public override string GetKnownRequestHeader (int index)
    {
      return _request.GetHeader(GetKnownRequestHeaderName(index));
    }

    public override string GetUnknownRequestHeader (string name)
    {
      return _request.GetHeader (name);
    }

    public override string[][] GetUnknownRequestHeaders()
    {
      return _request.GetUnknownRequestHeaders ();
    }

    public override string GetServerVariable(string name)
    {
      return string.Empty;
    }

    public override string MapPath (string path)
    {
      // Mapped from the application's own paths: on Mono, HostingEnvironment.MapPath calls back
      // into this method.
      string appPath = GetAppPath ().TrimEnd ('/');
      string rest = path ?? "";
      if (rest.StartsWith (appPath, StringComparison.OrdinalIgnoreCase))
        rest = rest.Substring (appPath.Length);
      // Example: with the app path "/app/" and the path "/app/img/a.png", appPath is "/app" and
      // rest becomes "img/a.png" after trimming, which is combined with the application's physical
      // root. A null path maps to the root itself.
      return Path.Combine (GetAppPathTranslated (), rest.TrimStart ('/').Replace ('/', Path.DirectorySeparatorChar));
    }

    public override void SendStatus (int statusCode, string statusDescription)
    {
      // Only the numeric code is stored on the request; statusDescription is not used.
      _request.StatusCode = statusCode;
    }
    
    public override void SendKnownResponseHeader (int index, string value)
    {
      string name = GetKnownResponseHeaderName (index);
      _request.SetHeader (name, value);
    }

    public override void SendUnknownResponseHeader (string name, string value)
    {
      _request.SetHeader (name, value);
    }

    public override void SendCalculatedContentLength (int contentLength)
    {
      _request.SetContentLength (contentLength);
    }

    public override bool HeadersSent ()
    {
      return _request.HeadersSent;
    }

    public override bool IsClientConnected()
    {
      return _connection.Connected;
    }

    public override void CloseConnection()
    {
      _connection.Close ();
    }

    public override void SendResponseFromMemory(byte[] data, int length)
    {
      // Headers are sent lazily before the first body bytes. The body then goes straight to the
      // connection and bypasses RequestData.
      if (!_request.HeadersSent) {
        _request.SendHeaders ();
      }
      _connection.Write (data, 0, length);
    }

    public override void SendResponseFromFile(string filename, long offset, long length)
    {
      // A zero length returns before the file is opened and without sending headers.
      if (length == 0) {
        return;
      }

      FileStream f = null;

      try {
        f = new FileStream (filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        SendResponseFromFileStream (f, offset, length);
      }
      finally {
        if (f != null)
          f.Close ();
      }
    }

    public override void SendResponseFromFile(IntPtr handle, long offset, long length)
    {
      if (length == 0) {
        return;
      }

      FileStream f = null;
      try {
        // ownsHandle is false, so closing the FileStream leaves the caller's handle open.
        f = new FileStream (new SafeFileHandle (handle, false), FileAccess.Read);
        SendResponseFromFileStream (f, offset, length);
      }
      finally {
        if (f != null)
          f.Close ();
      }
    }

    private void SendResponseFromFileStream (FileStream f, long offset, long length)
    {
      if (!_request.HeadersSent) {
        _request.SendHeaders ();
      }
      _request.SendStream (f, offset, length);
    }

    /// <summary>
    /// This only makes sure the headers are out. finalFlush is not treated differently, and memory
    /// bodies were already written directly.
    /// </summary>
    public override void FlushResponse (bool finalFlush)
    {
      if (!_request.HeadersSent) {
        _request.SendHeaders ();
      }
    }

    /// <summary>
    /// Ending a request sends and closes nothing from this class.
    /// </summary>
    public override void EndOfRequest()
    {
    }

    public override bool IsSecure ()
    {
      return _request.Connection.IsSecure;
    }

    /// <summary>
    /// The certificate accessors use the subject certificate, or the issuer certificate for the
    /// binary issuer. When there is none, they fall back to the HttpWorkerRequest defaults.
    /// </summary>
    public override byte[] GetClientCertificate()
    {
      X509Certificate cert = _request.SubjectCertificate;
      return (cert != null) ? cert.GetRawCertData () : base.GetClientCertificate ();
    }

    public override byte[] GetClientCertificateBinaryIssuer()
    {
      X509Certificate cert = _request.IssuerCertificate;
      return (cert != null) ? cert.GetRawCertData () : base.GetClientCertificateBinaryIssuer ();
    }

    public override int GetClientCertificateEncoding()
    {
      return base.GetClientCertificateEncoding ();
    }

    public override byte[] GetClientCertificatePublicKey()
    {
      X509Certificate cert = _request.SubjectCertificate;
      return (cert != null) ? cert.GetPublicKey () : base.GetClientCertificatePublicKey ();
    }

    public override DateTime GetClientCertificateValidFrom()
    {
      X509Certificate cert = _request.SubjectCertificate;
      // The dates are parsed from the certificate's display strings, which are culture-formatted,
      // using DateTime.Parse under the current culture.
      return (cert != null) ? DateTime.Parse (cert.GetEffectiveDateString ()) : base.GetClientCertificateValidFrom ();
    }

    public override DateTime GetClientCertificateValidUntil()
    {
      X509Certificate cert = _request.SubjectCertificate;
      return (cert != null) ? DateTime.Parse (cert.GetExpirationDateString ()) : base.GetClientCertificateValidUntil ();
    }
  }
}
