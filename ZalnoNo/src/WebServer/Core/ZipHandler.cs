/*
 * Serves the entries of one zip archive as a read-only tree. The Start action opens the archive
 * and Stop closes it, so Handle works only between them. Handle maps the request to an entry name
 * and accepts only GET. It redirects a directory name that lacks its trailing slash. For a
 * directory it redirects to an index page or lists the directory as HTML, and for a file it
 * streams the entry with type, date and length headers. Entry names are matched without regard to
 * case, through ZipFiles.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

using ZalnoNo.Zip;

namespace ZalnoNo.WebServer.Core
{
	internal sealed class ZipHandler : IHandler
	{
		public ZipHandler (Location location)
		{
			_location = location;
		}

		void IHandler.DoAction (HandlerAction action)
		{
			if (action == HandlerAction.Start) {
				if (_location.PhysicalPath == null) {
					throw new ArgumentException ("physicalPath is required for 'zip' handler");
				}
				_reader = new ZipReader (_location.PhysicalPath);
			} else if (action == HandlerAction.Stop) {
				_reader.Close ();
				_reader = null;
			}
		}

		void IHandler.Handle (RequestData Request)
		{
			Location loc = Request.Location;
			string fileName;
			// Path info starting with "/" names the entry directly. Otherwise the file path after
			// the virtual path is used, so virtual path V with file path V + "a/b.txt" gives
			// "a/b.txt".
			if (Request.PathInfo.StartsWith ("/")) {
				fileName = Request.PathInfo.Substring (1);
			} else {
				fileName = Request.FilePath;
				if (!fileName.StartsWith (_location.VirtualPath)) {
					Request.SendError (Err.NOT_FOUND);
					return;
				}
				fileName = fileName.Substring (_location.VirtualPath.Length);
			}

			if (Request.Verb != "GET") {
				Request.SendError (Err.METHOD_NOT_ALLOWED);
				return;
			}

			bool root = false;
			ZipFile file = null;
			// For a missing name, appending "/" may find a directory entry, and the client is then
			// redirected to the slashed name. Only the resulting "/", which comes from an empty
			// name or a bare slash, is treated as the archive root. Any other name is not found.
			if (!_reader.Files.ContainsKey (fileName)) {
				// Try with a slash appended
				if (!fileName.EndsWith ("/")) {
					fileName += "/";
					if (_reader.Files.ContainsKey (fileName)) {
						Request.SendRedirect (fileName);
						return;
					}
				}
				// Give me the root dir
				if (fileName == "/") {
					root = true;
					fileName = "";
				} else {
					Request.SendError (Err.NOT_FOUND);
					return;
				}
			} else {
				file = _reader.Files[fileName];
			}

			// A directory redirects to its first index page, in IndexPages order, and otherwise
			// needs BROWSE permission for a listing.
			if (root || IsDirectory (file)) {
				string uriPath = Uri.UnescapeDataString (Request.Uri.AbsolutePath);

				foreach (string page in loc.IndexPages) {
					if (_reader.Files.ContainsKey (fileName + page)) {
						Request.SendRedirect (uriPath + page);
						return;
					}
				}

				if (!loc.CheckAccess (LocationPermission.BROWSE, Request)) {
					Request.SendError (Err.FORBIDDEN);
					return;
				}

				StringBuilder sb = new StringBuilder ();
				UI.BuildPageHeader (sb, "Index of " + WebUtility.HtmlEncode (uriPath));
				sb.AppendFormat ("    <h2>Index of {0}</h2>\r\n    <hr size=1/>\r\n    <pre>\r\n", WebUtility.HtmlEncode (uriPath));

				if (!root) {
					// 37 spaces line ".." up with the names below. Each row shows 20 + 1 + 15 + 1
					// visible characters before its link, since "&lt;dir&gt;" fills 21 but
					// displays as 5 characters plus padding.
					sb.AppendFormat ("{0,37}<A href=\"..\">..</A>\r\n", "");
				}

				SendZipDirectory (sb, root ? "" : file.FileName, uriPath);

				sb.Append ("    </pre>\r\n");
				UI.BuildPageFooter (sb);

				Request.SendString (sb.ToString ());
				return;
			}

			// When CanSkipIfModifiedSince returns true, nothing more is sent here.
			if (!Request.CanSkipIfModifiedSince (file.FileTime)) {
				// Every request reads its entry through the one stream of _reader: one at a time.
				lock (_reader)
				using (Stream stm = _reader.Open (file)) {
					StringDictionary mimeTypes = loc.MimeTypes;
					if (mimeTypes != null) {
						// obtain "Content-Type"
						string ext = Path.GetExtension (file.FileName);
						// The extension is looked up without its dot, so ".html" uses key "html".
						// No extension or no match leaves Content-Type unset.
						if (ext.Length > 0) {
							string mimeType = mimeTypes[ext.Substring (1)];
							if (mimeType != null) {
								Request.SetHeader (HttpResponseHeader.ContentType, mimeType);
							}
						}
					}

					// obtain "Last-Modified"
					Request.SetLastModified (file.FileTime);

					// obtain "Content-Length"
					Request.SetContentLength (file.UncompressedSize);

					Request.SendHeaders ();
					Request.SendStream (stm, file.UncompressedSize);
				}
			}
		}

		/// <summary>
		/// Only the directory bit of the external attributes counts. An entry whose name ends in
		/// "/" but lacks the bit is treated as a file.
		/// </summary>
		private static bool IsDirectory (ZipFile file)
		{
			return (file.ExternalAttributes & (UInt32)FileAttributes.Directory) != 0;
		}

		/// <summary>
		/// Lists only direct children of prefix. With prefix "a/" the pattern matches "a/b.txt" and
		/// "a/c/" but not "a/c/d.txt". An empty prefix gives the top level. Shown names have the
		/// prefix cut off.
		/// </summary>
		private void SendZipDirectory (StringBuilder sb, string prefix, string url)
		{
			string pattern = String.Format ("^{0}[^/]+/?$", Regex.Escape (prefix));
			int cut = prefix.Length;

			Regex re = new Regex (pattern);

			ArrayList items = new ArrayList ();
			foreach (ZipFile file in _reader.Files.Values) {
				if (re.IsMatch (file.FileName)) {
					items.Add (file);
				}
			}

			items.Sort (new ItemComparer ());

			string name;
			foreach (ZipFile item in items) {
				name = item.FileName.Substring (cut);
				if (IsDirectory (item)) {
					sb.AppendFormat (
						"{0,20:yyyy/MM/dd hh:mm tt} {1,21} <a href=\"{2}\">{3}</a>\r\n",
						item.FileTime, "&lt;dir&gt;", name, name
						);
				} else {
					sb.AppendFormat (
						"{0,20:yyyy/MM/dd hh:mm tt} {1,15:n0} <a href=\"{2}\">{3}</a>\r\n",
						item.FileTime, item.UncompressedSize, name, name
						);
				}
			}
		}

		/// <summary>
		/// Puts directories before files. Within each group, names use culture-sensitive string
		/// order.
		/// </summary>
		private class ItemComparer : IComparer
		{
			int IComparer.Compare (object x, object y)
			{
				ZipFile fx = x as ZipFile;
				ZipFile fy = y as ZipFile;

				if (ZipHandler.IsDirectory (fx)) {
					if (ZipHandler.IsDirectory (fy)) {
						// both are directories, sort by name
						return string.Compare (fx.FileName, fy.FileName);
					} else {
						// directory before file
						return -1;
					}
				} else {
					if (ZipHandler.IsDirectory (fy)) {
						// file after directory
						return 1;
					} else {
						// both are files, sort by name
						return string.Compare (fx.FileName, fy.FileName);
					}
				}
			}
		}

		private Location _location;
		private ZipReader _reader;
	}
}
