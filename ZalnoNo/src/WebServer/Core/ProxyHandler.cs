/*
 * Fetches a remote http, https or ftp URL and relays the reply. For file locations the target
 * comes from the url query variable, and force=RDF in any case makes the Accept header
 * application/rdf+xml. For other locations the target is the request path after the virtual path,
 * plus fragment and query. The location Prefix is put in front in both cases. Selected request
 * headers and the body go upstream, and remote status, headers and body come back. Any exception
 * becomes a not-found error carrying its message.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections;

namespace ZalnoNo.WebServer.Core
{
	internal sealed class ProxyHandler : IHandler
	{
		public ProxyHandler (Location location)
		{
			_location = location;
		}

		/// <summary>
		/// Drops a leading ?, splits pairs on &amp; and each pair at its first =, and turns + into
		/// space before unescaping. So "?url=a%20b&amp;force" gives url "a b" and force "". A later
		/// duplicate key overwrites an earlier one.
		/// </summary>
		private Hashtable GetQueryVariables (string str)
		{
			char[] kvsep = { '&' };
			char[] keqv = { '=' };

			Hashtable hash = new Hashtable ();

			if (str.StartsWith ("?")) {
				str = str.Substring (1);
			}

			string[] kvs = str.Split (kvsep);
			foreach (string kv in kvs) {
				string[] arg = kv.Split (keqv, 2);
				if (arg.Length == 1) {
					hash[arg[0]] = "";
				} else {
					hash[arg[0]] = Uri.UnescapeDataString (arg[1].Replace ('+', ' '));
				}
			}

			return hash;
		}

		void IHandler.Handle (RequestData Request)
		{
			try {
				Location loc = Request.Location;
				string url = null;
				bool force = false;
				if (loc.IsFile) {
					// A file location takes no extra path, so any path info is not found.
					if (Request.PathInfo.Length > 0) {
						Request.SendError (Err.NOT_FOUND);
						return;
					}

					Hashtable hash = GetQueryVariables (Request.Uri.Query);
					url = hash["url"] as string;
					if (url == null) {
						url = "";
					}
					string _force = hash["force"] as string;
					force = (_force != null && string.Compare (_force, "RDF", true) == 0);
				} else {
					url = Request.FilePath.Substring (_location.VirtualPath.Length);
					url += Request.Uri.Fragment;
					url += Request.Uri.Query;
				}

				// An empty prefix with an empty target leaves nothing to fetch.
				url = loc.Prefix + url;
				if (url.Length == 0) {
					Request.SendError (Err.NOT_FOUND);
					return;
				}

				Uri uri;
				// A string that Uri cannot parse is refused as forbidden, like any scheme other
				// than the three allowed.
				try {
					uri = new Uri (url);
				} catch {
					Request.SendError (Err.FORBIDDEN);
					return;
				}

				if (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "ftp") {
					Request.SendError (Err.FORBIDDEN);
					return;
				}

				HttpWebRequest remote = (HttpWebRequest)WebRequest.Create (uri);

				// disable cookies
				remote.CookieContainer = null;
				remote.AllowAutoRedirect = true;
				remote.ReadWriteTimeout = 100000;
				remote.Method = Request.Verb;

				// transfer headers
				string value;
				// Authorization, Connection, Content-Length, Expect, Date, Host, Range, Referer
				// and Transfer-Encoding are not forwarded. Accept, Content-Type, User-Agent and
				// If-Modified-Since go through properties, because HttpWebRequest rejects them in
				// Headers. An unparsable If-Modified-Since date is ignored.
				foreach (string name in Request.Headers.AllKeys) {
					value = Request.Headers[name];
					if (string.Compare (name, "Authorization", true) == 0)
						continue;
					else if (string.Compare (name, "Accept", true) == 0)
						remote.Accept = value;
					else if (string.Compare (name, "Connection", true) == 0)
						continue;
					else if (string.Compare (name, "Content-Length", true) == 0)
						continue;
					else if (string.Compare (name, "Content-Type", true) == 0)
						remote.ContentType = value;
					else if (string.Compare (name, "Expect", true) == 0)
						continue;
					else if (string.Compare (name, "Date", true) == 0)
						continue;
					else if (string.Compare (name, "Host", true) == 0)
						continue;
					else if (string.Compare (name, "If-Modified-Since", true) == 0) {
						try {
							remote.IfModifiedSince = DateTime.Parse (value);
						} catch {
						}
					}
					else if (string.Compare (name, "Range", true) == 0)
						continue;
					else if (string.Compare (name, "Referer", true) == 0)
						continue;
					else if (string.Compare (name, "Transfer-Encoding", true) == 0)
						continue;
					else if (string.Compare (name, "User-Agent", true) == 0)
						remote.UserAgent = value;
					else {
						remote.Headers[name] = value;
					}
				}

				// Set after the header loop so it overrides any Accept the client sent.
				if (force) {
					remote.Accept = "application/rdf+xml";
				}

				// The client is told to continue only when a body is declared, and before its body
				// is read.
				int content_length = (int)Request.ContentLength;
				if (content_length > 0) {
					string expect = Request.GetHeader (HttpRequestHeader.Expect);
					if (!String.IsNullOrEmpty (expect) && expect.Contains ("100")) {
						Request.Send100Continue ();
					}

					// upload data
					int len = content_length;
					using (Stream stm = remote.GetRequestStream ()) {
						// Copies until the declared length is reached or the client stops sending,
						// when Read returns 0.
						while (len > 0) {
							byte[] bytes = new byte[len];
							int n = Request.Read (bytes, 0, len);
							if (n == 0) {
								break;
							}
							len -= n;
							stm.Write (bytes, 0, n);
						}
					}
				}

				// get reply
				HttpWebResponse response;
				// Error statuses arrive as a ProtocolError WebException. Its response is relayed
				// like a success so the client sees the remote status. Any other failure reaches
				// the outer catch.
				try {
					response = (HttpWebResponse)remote.GetResponse ();
				} catch (WebException wex) {
					if (wex.Status == WebExceptionStatus.ProtocolError) {
						response = wex.Response as HttpWebResponse;
						if (response == null) {
							throw;
						}
					} else {
						throw;
					}
				}

				// status line
				Request.StatusCode = (int)response.StatusCode;

				// headers
				foreach (string name in response.Headers.AllKeys) {
					// These two describe the remote hop's connection and framing, not the reply
					// this server sends.
					if (string.Compare (name, "Connection", true) == 0)
						continue;
					else if (string.Compare (name, "Transfer-Encoding", true) == 0)
						continue;
					else {
						Request.SetHeader (name, response.Headers[name]);
					}
				}

				// contents
				using (Stream stm = response.GetResponseStream ()) {
					// ContentLength is -1 when the remote sends no length, and is passed on
					// unchanged.
					Request.SetContentLength (response.ContentLength);
					Request.SendHeaders ();
					Request.SendStream (stm, response.ContentLength);
				}
			} catch (Exception ex) {
				Console.WriteLine ("{0}", ex.Message);
				Request.SendError (Err.NOT_FOUND, ex.Message);
			}
		}

		/// <summary>
		/// Nothing to start or stop for this handler.
		/// </summary>
		void IHandler.DoAction (HandlerAction action)
		{
		}

		private Location _location;
	}
}
