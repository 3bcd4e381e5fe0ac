/*
 * Serves a Location's physical directory over plain HTTP plus a small WebDAV subset. Handle
 * dispatches on the verb. GET sends a file with a MIME type taken from the Location, or redirects
 * to or lists a directory. PUT, DELETE and MKCOL change files and folders, and OPTIONS advertises
 * DAV support. PROPFIND answers with a 207 multistatus XML body built by SendFileInfo, SendDirInfo
 * and SendDirInfoRec, and any other verb gets METHOD_NOT_ALLOWED. PathInfo left over after a file
 * is refused, and so is any PathInfo on PUT. Directory requests accept only an empty PathInfo or
 * "/".
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Net;

namespace ZalnoNo.WebServer.Core
{
  internal sealed class DefaultHandler: IHandler
  {
    public DefaultHandler (Location location)
    {
    }

    void IHandler.Handle (RequestData Request)
    {
      if (Request.Verb == "GET") {
        if (File.Exists (Request.FilePathTranslated)) {
          SendFile (Request);
        }
        else if (Directory.Exists (Request.FilePathTranslated)) {
          SendDirectory (Request);
        }
        else {
          Request.SendError (Err.NOT_FOUND);
        }
      }
      else if (Request.Verb == "PUT") {
        HandlePUT (Request);
      }
      else if (Request.Verb == "DELETE") {
        HandleDELETE (Request);
      }
      else if (Request.Verb == "OPTIONS") {
        HandleOPTIONS (Request);
      }
      else if (Request.Verb == "PROPFIND") {
        HandlePROPFIND (Request);
      }
      else if (Request.Verb == "MKCOL") {
        HandleMKCOL (Request);
      }
      else {
        Request.SendError (Err.METHOD_NOT_ALLOWED);
      }
    }

    void IHandler.DoAction (HandlerAction action)
    {
    }

    void SendFile (RequestData Request)
    {
      Location location = Request.Location;

      if (Request.PathInfo.Length > 0) {
        Request.SendError (Err.NOT_FOUND);
        return;
      }
        
      if (Request.Verb != "GET") {
        Request.SendError (Err.METHOD_NOT_ALLOWED);
        return;
      }

      // The MIME table is keyed without the dot: "report.pdf" gives ".pdf", which is looked up as
      // "pdf". A file with no extension or an unknown one gets no Content-Type here.
      StringDictionary mimeTypes = location.MimeTypes;
      if (mimeTypes != null) {
        string extension = Path.GetExtension (Request.FilePathTranslated);
        if (extension.Length > 0) {
          string contentType = mimeTypes[extension.Substring(1)];
          if (contentType != null) {
            Request.SetHeader (HttpResponseHeader.ContentType, contentType);
          }
        }
      }
      Request.SendFile (Request.FilePathTranslated);
    }

    void SendDirectory(RequestData Request)
    {
      Location location = Request.Location;
      string filePath = Request.FilePath;
      string filePathTranslated = Request.FilePathTranslated;

      if (Request.PathInfo.Length > 0 && Request.PathInfo != "/") {
        Request.SendError (Err.NOT_FOUND);
        return;
      }

      // Directories are redirected to a URL with a trailing slash first, so the relative hrefs in
      // the listing and the index-page redirect resolve inside the directory.
      if (!filePath.EndsWith ("/")) {
        Request.SendRedirect (filePath + "/");
        return;
      }

      // Index pages are tried in configuration order and the first existing one wins. For example,
      // /docs/ with index.html present redirects to /docs/index.html.
      foreach(string indexPage in location.IndexPages) {
        string indexPageTranslated = System.IO.Path.Combine(filePathTranslated, indexPage);
        if (System.IO.File.Exists (indexPageTranslated)) {
          Request.SendRedirect (filePath + indexPage);
          return;
        }
      }

      if (!location.CheckAccess (LocationPermission.BROWSE, Request)) {
        Request.SendError (Err.FORBIDDEN);
        return;
      }

      SendDirListing (Request);
    }

    void SendDirListing(RequestData Request)
    {
      Location location = Request.Location;
      if (!location.CheckAccess (LocationPermission.BROWSE, Request)) {
        Request.SendError (Err.FORBIDDEN);
        return;
      }

      // The path is unescaped and then HTML-encoded before it is written into the page title and
      // heading.
      string uri = WebUtility.HtmlEncode (Uri.UnescapeDataString(Request.Uri.AbsolutePath));
      StringBuilder output = new StringBuilder();

      UI.BuildPageHeader(output, "Index of " + uri);

      output.AppendFormat(
        "    <h2>Index of {0}</h2>\r\n"
      + "    <hr size=1/>\r\n"
      + "    <pre>\r\n"
      , uri);
      
      if (location.Level > 0) {
        // The 37 spaces line the parent link up with the names: a 20-character date, a space, a
        // 15-character size and a space.
        output.AppendFormat("{0,37}<A href=\"..\">..</A>\r\n", "");
      }

      DirectoryInfo di = new DirectoryInfo (Request.FilePathTranslated);
      foreach (object entry in di.GetFileSystemInfos()) {
        if (entry is FileInfo) {
          FileInfo fi = (FileInfo)entry;
          output.AppendFormat ("{0,20:yyyy/MM/dd hh:mm tt} {1,15:n0} <a href=\"{2}\">{3}</a>\r\n",
            fi.LastWriteTime, fi.Length, fi.Name, fi.Name);
        }
        else if (entry is DirectoryInfo) {
          DirectoryInfo di2 = (DirectoryInfo)entry;
          // The size column is 21 wide here because "&lt;dir&gt;" is 11 characters but displays as
          // the 5-character "<dir>". It therefore lines up with the 15-wide size column of file
          // rows.
          output.AppendFormat ("{0,20:yyyy/MM/dd hh:mm tt} {1,21} <a href=\"{2}/\">{3}</a>\r\n",
            di2.LastWriteTime, "&lt;dir&gt;", di2.Name, di2.Name);
        }
      }

      output.Append (
        "    </pre>\r\n"
        );
      UI.BuildPageFooter (output);
      Request.SendString (output.ToString ());
    }

    void HandlePUT (RequestData Request)
    {
      if (Request.PathInfo.Length > 0) {
        Request.SendError (Err.FORBIDDEN);
        return;
      }

      int contentLength = (int)Request.ContentLength;

      if (contentLength < 0) {
        Request.SendError (Err.BAD_REQUEST);
        return;
      }

      // An Expect header containing "100" gets a 100 Continue before any body is read, so clients
      // that wait for it will start sending.
      string expect = Request.GetHeader (HttpRequestHeader.Expect);
      if (!string.IsNullOrEmpty (expect) && expect.Contains ("100")) {
        Request.Send100Continue ();
      }

      string FilePathTranslated = Request.FilePathTranslated;
      // Missing parent folders are created, and FileMode.Create replaces the content of an
      // existing file.
      Directory.CreateDirectory (Path.GetDirectoryName (FilePathTranslated));
      FileStream fs = new FileStream (FilePathTranslated, FileMode.Create, FileAccess.Write, FileShare.Read);
      try {
        int left = contentLength;
        if (left > 0) {
          while (left > 0) {
            byte[] data = new byte[left];
            int wasRead = Request.Read (data, 0, left);
            // Reading stops early if the body ends before ContentLength bytes have arrived;
            // whatever was received is kept.
            if (wasRead == 0) {
              break;
            }
            left -= wasRead;
            fs.Write (data, 0, wasRead);
          }
        }
      }
      finally {
        fs.Close();
      }
      Request.SendHeaders ();
    }

    void HandleDELETE (RequestData Request)
    {
      if (Request.PathInfo.Length > 0 && Request.PathInfo != "/") {
        Request.SendError (Err.NOT_FOUND);
        return;
      }

      string FilePathTranslated = Request.FilePathTranslated;
      if (File.Exists (FilePathTranslated)) {
        File.Delete (FilePathTranslated);
        Request.SendHeaders ();
      }
      else if (Directory.Exists (FilePathTranslated)) {
        // Directory.Delete without the recursive flag throws for a directory that is not empty.
        Directory.Delete (FilePathTranslated);
        Request.SendHeaders ();
      }
      else {
        Request.SendError (Err.NOT_FOUND);
      }
    }
    
    void HandleMKCOL (RequestData Request)
    {
      if (Request.PathInfo.Length > 0 && Request.PathInfo != "/") {
        Request.SendError (Err.FORBIDDEN);
        return;
      }

      // CreateDirectory also succeeds when the directory already exists, and it creates any
      // missing parents.
      Directory.CreateDirectory (Request.FilePathTranslated);
      Request.SendHeaders ();
    }

    void HandleOPTIONS (RequestData Request)
    {
      Request.SetHeader ("DAV", "1");
      Request.SetHeader ("Public", "OPTIONS, GET, DELETE, PUT, POST, MKCOL, PROPFIND");
      // Public lists the verbs the server advertises, while Allow for this resource lists only
      // OPTIONS and GET.
      Request.SetHeader ("Allow", "OPTIONS, GET");
      Request.SetHeader (HttpResponseHeader.CacheControl, "private");
      Request.SendHeaders ();
    }

    XmlDocument GetPostedXmlDocument (RequestData Request)
    {
      // Bodies that are empty, or 65536 bytes or larger, are not read. An empty document is
      // returned and the connection is flagged MustClose.
      if (Request.ContentLength == 0 || Request.ContentLength >= 65536) {
        Request.Connection.MustClose = true;
        return new XmlDocument ();
      }
      byte[] data = new byte[Request.ContentLength];
      // The loop runs until the buffer is full or a Read returns 0, because a single Read may
      // return fewer bytes than requested.
      for (int n = 0, read = 1; n < data.Length && read > 0; n += read) {
        read = Request.Read (data, n, data.Length - n);
      }
      MemoryStream mem = new MemoryStream (data, false);
      XmlReaderSettings settings = new XmlReaderSettings ();
      // A null XmlResolver keeps the reader from fetching external DTDs or entities named in the
      // posted XML.
      settings.XmlResolver  = null;
      settings.IgnoreComments = true;
      XmlReader xmlReader = XmlReader.Create (mem, settings);
      XmlDocument document = new XmlDocument ();
      document.Load (xmlReader);
      return document;
    }

    void SendFileInfo (RequestData.ChunkedStream stream, string url, FileInfo fi)
    {
      // The href and display name are HTML-encoded so that characters such as & and < stay valid
      // inside the XML.
      stream.Write ("<D:response><D:href>{0}</D:href>", WebUtility.HtmlEncode (url));
      stream.Write ("<D:propstat><D:prop>");
      // creationdate uses the sortable "s" pattern on local time, and getlastmodified uses the RFC
      // 1123 "r" pattern on UTC time, both with the invariant culture.
      stream.Write ("<D:creationdate>{0}</D:creationdate>", fi.CreationTime.ToString ("s", System.Globalization.DateTimeFormatInfo.InvariantInfo));
      stream.Write ("<D:getcontentlength>{0}</D:getcontentlength>", fi.Length);
      stream.Write ("<D:resourcetype/>");
      stream.Write ("<D:displayname>{0}</D:displayname>", WebUtility.HtmlEncode (fi.Name));
      stream.Write ("<D:getetag/>");
      stream.Write ("<D:getlastmodified>{0}</D:getlastmodified>", fi.LastWriteTimeUtc.ToString ("r", System.Globalization.DateTimeFormatInfo.InvariantInfo));
      stream.Write ("<D:supportedlock/>");
      stream.Write ("<D:ishidden>0</D:ishidden>");
      stream.Write ("<D:iscollection>0</D:iscollection>");
      stream.Write ("<D:getcontenttype/>");
      stream.Write ("</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>");
    }

    void SendDirInfo (RequestData.ChunkedStream stream, string url, string name, DirectoryInfo di)
    {
      stream.Write ("<D:response><D:href>{0}</D:href>", WebUtility.HtmlEncode (url));
      stream.Write ("<D:propstat><D:prop>");
      stream.Write ("<D:creationdate>{0}</D:creationdate>", di.CreationTime.ToString ("s", System.Globalization.DateTimeFormatInfo.InvariantInfo));
      stream.Write ("<D:getcontentlength>0</D:getcontentlength>");
      stream.Write ("<D:resourcetype><D:collection/></D:resourcetype>");
      stream.Write ("<D:displayname>{0}</D:displayname>", WebUtility.HtmlEncode (name));
      stream.Write ("<D:getetag/>");
      stream.Write ("<D:getlastmodified>{0}</D:getlastmodified>", di.LastWriteTimeUtc.ToString ("r", System.Globalization.DateTimeFormatInfo.InvariantInfo));
      stream.Write ("<D:supportedlock/>");
      stream.Write ("<D:ishidden>0</D:ishidden>");
      stream.Write ("<D:iscollection>1</D:iscollection>");
      stream.Write ("<D:getcontenttype/>");
      stream.Write ("</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>");
    }

    void SendDirInfoRec (RequestData.ChunkedStream stream, string url, DirectoryInfo parent, DirectoryInfo di, int depth)
    {
      // The top directory gets the display name "/" when no parent was passed. Every recursive
      // call passes a parent, so nested entries use their own names.
      SendDirInfo (stream, url, (parent == null) ? "/" : di.Name, di);
      // Depth -1 recurses without limit, a positive depth drops by one per level, and 0 sends only
      // the directory itself. With Depth 1 on /a/, the output is /a/, then each subfolder such as
      // /a/x/ on its own, then each file such as /a/f.txt.
      if (depth == -1 || depth > 0) {
        foreach (DirectoryInfo di2 in di.GetDirectories()) {
          SendDirInfoRec (stream, url + di2.Name + "/", di, di2, (depth > 0) ? (depth - 1) : depth);
        }
        foreach (FileInfo fi in di.GetFiles()) {
          SendFileInfo (stream, url + fi.Name, fi);
        }
      }
    }

    void HandlePROPFIND (RequestData Request)
    {
      // The request body is read first, so it is consumed before the response starts.
      XmlDocument PostedRequest = GetPostedXmlDocument (Request);
      string filePath = Request.FilePath;

      if (File.Exists (Request.FilePathTranslated)) {
        if (Request.PathInfo.Length > 0) {
          Request.SendError (Err.NOT_FOUND);
          return;
        }

        FileInfo fi = new FileInfo (Request.FilePathTranslated);
        Request.StatusCode = 207;
        Request.SetHeader (HttpResponseHeader.ContentType, "text/xml; charset=\"utf-8\"");
        
        RequestData.ChunkedStream stream = new RequestData.ChunkedStream (Request);
        stream.Write ("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        stream.Write ("<D:multistatus xmlns:D=\"DAV:\">");
        SendFileInfo (stream, filePath, fi);
        stream.Write ("</D:multistatus>");
        stream.Close ();
      }
      else if (Directory.Exists (Request.FilePathTranslated)) {
        if (Request.PathInfo.Length > 0 && Request.PathInfo != "/") {
          Request.SendError (Err.NOT_FOUND);
          return;
        }

        // A missing Depth header means 0 and "infinity" means -1. A value that TryParse rejects
        // also leaves depth at 0.
        string sDepth = Request.GetHeader ("Depth");
        int depth = 0;
        if (!string.IsNullOrEmpty (sDepth)) {
          if (sDepth == "infinity") {
            depth = -1;
          }
          else {
            int.TryParse (sDepth, out depth);
          }
        }

        DirectoryInfo dp = null;
        // dp stays null when the request targets the Location's own root, which makes
        // SendDirInfoRec name the top entry "/". Any error while getting the parent directory also
        // leaves it null.
        if (Request.FilePath != Request.Location.VirtualPath) {
          try {
            dp = new DirectoryInfo (Path.GetDirectoryName (Request.FilePathTranslated));
          }
          catch {
          }
        }

        DirectoryInfo di = new DirectoryInfo (Request.FilePathTranslated);
        // The href prefix gets a trailing slash so child names can be appended directly; for
        // example, /dav plus x.txt becomes /dav/x.txt.
        if (!filePath.EndsWith ("/")) {
          filePath += "/";
        }
        Request.StatusCode = 207;
        Request.SetHeader (HttpResponseHeader.ContentType, "text/xml; charset=\"utf-8\"");

        RequestData.ChunkedStream stream = new RequestData.ChunkedStream (Request);
        stream.Write ("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        stream.Write ("<D:multistatus xmlns:D=\"DAV:\">");
        SendDirInfoRec (stream, filePath, dp, di, depth);
        stream.Write ("</D:multistatus>");
        stream.Close ();
      }
      else {
        Request.SendError (Err.NOT_FOUND);
      }
    }
  }
}
