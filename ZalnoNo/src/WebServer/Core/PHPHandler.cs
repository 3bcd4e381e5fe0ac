/*
 * Runs `.php` files through a PHP engine and sends their output back. Start and Stop actions share
 * one engine across every PHPHandler through a static reference count. Handle builds a fresh SAPI
 * object for each request. SAPI answers the engine's callbacks from the RequestData and buffers
 * all script output in memory. It also keeps the status code and headers the script sets, and
 * sends status, length, headers and body only after the script finishes. The request body is
 * handed to the engine on demand.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Net;

using ZalnoNo.PHP;

namespace ZalnoNo.WebServer.Core
{
	internal sealed class PHPHandler : IHandler
	{
		public PHPHandler (Location location)
		{
			_location = location;
		}

		/// <summary>
		/// A missing file or a file with another extension returns without sending anything here.
		/// The extension test ignores case, so `.PHP` also runs.
		/// </summary>
		void IHandler.Handle (RequestData Request)
		{
			if (File.Exists (Request.FilePathTranslated)) {
				string ext = Path.GetExtension (Request.FilePathTranslated);
				if (string.Compare (ext, ".php", true) == 0) {
					SAPI sapi = new SAPI ();
					sapi.Process (Request);
				}
			}
		}

		/// <summary>
		/// Start and Stop must be paired, since only the Stop that brings the shared count back to
		/// zero shuts the engine down.
		/// </summary>
		void IHandler.DoAction (HandlerAction action)
		{
			if (action == HandlerAction.Start) {
				if (_location.PhysicalPath == null) {
					throw new ArgumentException ("physicalPath is required for 'php' handler");
				}

				lock (_lock) {
					// Post-increment compares the old count, so only the first Start across all
					// instances configures and starts the engine.
					if (_engineRefCount++ == 0) {
						SAPIBase.ServerApi = UI.ServerID;
						SAPIBase.HostingVersion = UI.Version;
						// php.ini is looked up in the process's current directory, not in the
						// location's physical path.
						SAPIBase.PHPIniPathOverride = Path.Combine (Environment.CurrentDirectory, "php.ini");
						SAPIBase.Startup ();
					}
				}
			} else if (action == HandlerAction.Stop) {
				lock (_lock) {
					if (--_engineRefCount == 0) {
						SAPIBase.Shutdown ();
					}
				}
			}
		}

		/// <summary>
		/// Static, so one lock guards the shared count and engine startup and shutdown for every
		/// instance.
		/// </summary>
		private static object _lock = new object ();

		/// <summary>
		/// Serves one request. Process must set _request before the engine makes any callback,
		/// because every override reads it.
		/// </summary>
		private class SAPI : SAPIBase
		{
			public SAPI ()
			{
			}

			public override string GetRequestMethod ()
			{
				return _request.Verb;
			}

			public override string GetRequestUri ()
			{
				return _request.Uri.ToString ();
			}

			public override string GetFilePath ()
			{
				return _request.FilePath;
			}

			public override string GetFilePathTranslated ()
			{
				return _request.FilePathTranslated;
			}

			public override string GetPathInfo ()
			{
				return _request.PathInfo;
			}

			public override string GetQueryString ()
			{
				return _request.GetQueryString ("");
			}

			public override int GetContentLength ()
			{
				return (int)_request.ContentLength;
			}

			/// <summary>
			/// Header values missing from the request are added as null entries. This is because
			/// the WebHeaderCollection indexer returns null for absent names.
			/// </summary>
			public override NameValueCollection GetServerVariables ()
			{
				NameValueCollection vars = new NameValueCollection ();

				vars.Add ("PHP_SELF", GetFilePath ());
				vars.Add ("REQUEST_METHOD", GetRequestMethod ());
				vars.Add ("REQUEST_URI", GetRequestUri ());
				vars.Add ("PATH_TRANSLATED", GetFilePathTranslated ());
				vars.Add ("SCRIPT_NAME", GetFilePath ());
				vars.Add ("SCRIPT_FILENAME", GetFilePathTranslated ());
				vars.Add ("PATH_INFO", GetPathInfo ());
				vars.Add ("QUERY_STRING", GetQueryString ());
				vars.Add ("DOCUMENT_ROOT", _request.Location.PhysicalPath);
				vars.Add ("SERVER_SOFTWARE", UI.ServerName);
				vars.Add ("SERVER_PROTOCOL", _request.Proto);
				vars.Add ("SERVER_NAME", _request.Uri.Host);
				vars.Add ("SERVER_PORT", _request.Uri.Port.ToString ());
				vars.Add ("SERVER_ADDR", _request.Connection.LocalIP);

				// HTTPS is added only for secure connections and is absent otherwise.
				if (_request.Connection.IsSecure) {
					vars.Add ("HTTPS", "ON");
				}

				vars.Add ("REMOTE_ADDR", _request.Connection.RemoteIP);
				vars.Add ("CONTENT_TYPE", _request.Headers[HttpRequestHeader.ContentType]);
				vars.Add ("CONTENT_LENGTH", _request.Headers[HttpRequestHeader.ContentLength]);

				Authenticator.Credential cred = _request.Credential;
				// With a credential, the user name, password and type are passed; without one, the
				// raw Authorization header is passed instead.
				if (cred != null) {
					vars.Add ("PHP_AUTH_USER", cred.UserName);
					vars.Add ("PHP_AUTH_PW", cred.Password);
					vars.Add ("PHP_AUTH_TYPE", cred.AuthType);
				} else {
					vars.Add ("HTTP_AUTHORIZATION", _request.Headers[HttpRequestHeader.Authorization]);
				}

				vars.Add ("HTTP_HOST", _request.Headers[HttpRequestHeader.Host]);
				vars.Add ("HTTP_REFERER", _request.Headers[HttpRequestHeader.Referer]);
				vars.Add ("HTTP_USER_AGENT", _request.Headers[HttpRequestHeader.UserAgent]);
				vars.Add ("HTTP_ACCEPT", _request.Headers[HttpRequestHeader.Accept]);
				vars.Add ("HTTP_ACCEPT_LANGUAGE", _request.Headers[HttpRequestHeader.AcceptLanguage]);
				vars.Add ("HTTP_ACCEPT_ENCODING", _request.Headers[HttpRequestHeader.AcceptEncoding]);
				vars.Add ("HTTP_ACCEPT_CHARSET", _request.Headers[HttpRequestHeader.AcceptCharset]);
				vars.Add ("HTTP_COOKIE", _request.Headers[HttpRequestHeader.Cookie]);
				vars.Add ("HTTP_CONNECTION", _request.Headers[HttpRequestHeader.Connection]);

				return vars;
			}

			public override WebHeaderCollection GetRequestHeaders ()
			{
				return _request.Headers;
			}


			/// <summary>
			/// Appends the first length bytes to the in-memory buffer. Nothing reaches the client
			/// until Process finishes.
			/// </summary>
			public override int SAPI_Write (byte[] data, int length)
			{
				_result.Write (data, 0, length);
				return data.Length;
			}

			/// <summary>
			/// Nothing to do, since all output stays buffered until Process sends it.
			/// </summary>
			public override void SAPI_Flush ()
			{
			}


			/// <summary>
			/// Splits at the first ": ", so "X-A: b" sets header X-A to "b". Lines without ": ", or
			/// starting with it, are dropped. A repeated name replaces the earlier value.
			/// </summary>
			public override void SAPI_AddHeader (string header)
			{
				int pos = header.IndexOf (": ");
				if (pos > 0) {
					string lh = header.Substring (0, pos);
					string rh = header.Substring (pos + 2);
					_request.ResponseHeaders[lh] = rh;
				}
			}

			/// <summary>
			/// Only the status is kept. Headers were stored by SAPI_AddHeader, and sending waits
			/// for Process.
			/// </summary>
			public override void SAPI_SendHeaders (bool sendDefaultContentType, int statusCode, string statusLine)
			{
				_statusCode = statusCode;
			}

			/// <summary>
			/// Returns 0 once the declared body is used up. Each read is capped at what remains, so
			/// with 1000 bytes declared a request for 4096 reads at most 1000.
			/// </summary>
			public override int SAPI_ReadPost (byte[] buffer, int length)
			{
				if (_contentRemain == 0) {
					return 0;
				}

				// The Expect header is checked once per request, just before the first body read,
				// so the client sends the body only when the script asks for it.
				if (!_expectHandled) {
					string expect = _request.GetHeader (HttpRequestHeader.Expect);
					if (!String.IsNullOrEmpty (expect) && expect.Contains ("100")) {
						_request.Send100Continue ();
					}
					_expectHandled = true;
				}

				if (length > _contentRemain) {
					length = _contentRemain;
				}

				length = _request.Read (buffer, 0, length);
				_contentRemain -= length;
				return length;
			}

			public override void SAPI_LogMessage (string message)
			{
				Console.WriteLine ("{0}", message);
			}

			/// <summary>
			/// Resets per-request state, then runs the script through Handle, which calls back into
			/// the overrides. Status and length must be set before SendHeaders, and the buffered
			/// body follows them.
			/// </summary>
			public void Process (RequestData request)
			{
				_request = request;
				_result = new MemoryStream ();
				_contentRemain = (int)request.ContentLength;
				_expectHandled = false;

				Handle ();

				request.StatusCode = _statusCode;
				request.SetContentLength (_result.Length);
				request.SendHeaders ();
				request.SendStream (_result, 0, _result.Length);
				_result.Close ();
			}

			private RequestData _request;
			private bool _expectHandled;

			private int _statusCode;
			private int _contentRemain;
			private MemoryStream _result;
		};

		private Location _location;
		/// <summary>
		/// Number of started handlers currently sharing the engine.
		/// </summary>
		private static int _engineRefCount;
	}
}
