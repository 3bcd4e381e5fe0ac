using System.Net;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

using System.Runtime;
using System.Security.Permissions;

namespace ZalnoNo.PHP
{
    /// <summary>
    /// Host adapter: subclasses supply request data and receive output, headers and log messages.
    /// An instance is reached from native code through a GCHandle stored in the context.
    /// </summary>
    public abstract class SAPIBase
    {
        public unsafe sbyte* __cookie;

        public SAPIBase(){ }

        /// <summary>
        /// These static settings are shared by every instance and are not synchronized.
        /// </summary>
        public static string ServerApi
        {
            get { return _serverApi; }
            set { _serverApi = value; }
        }

        public static string HostingVersion
        {
            get { return _hostingVersion; }
            set { _hostingVersion = value; }
        }

        public static string PHPIniPathOverride
        {
            get { return _phpIniPathOverride; }
            set { _phpIniPathOverride = value; }
        }

        public abstract string GetRequestMethod();
        public abstract string GetRequestUri();
        public abstract string GetFilePath();
        public abstract string GetFilePathTranslated();

        public virtual string GetPathInfo(){ return null; }
        public virtual string GetQueryString(){ return null; }

        /// <summary>
        /// Falls back to the request headers; yields null when the host supplies none or the header
        /// is absent.
        /// </summary>
        public virtual string GetContentType()
        {
            WebHeaderCollection headers = GetRequestHeaders();
            return headers == null ? null : headers[HttpRequestHeader.ContentType];
        }

        public virtual string GetCookie()
        {
            WebHeaderCollection headers = GetRequestHeaders();
            return headers == null ? null : headers[HttpRequestHeader.Cookie];
        }

        public virtual int GetContentLength(){ return 0; }
        public virtual NameValueCollection GetServerVariables(){ return null; }
        public virtual WebHeaderCollection GetRequestHeaders(){ return null; }
        /// <summary>
        /// Receives the first length bytes of data as response output and returns a count to the
        /// engine.
        /// </summary>
        public abstract int SAPI_Write(byte[] data, int length);

        public abstract void SAPI_Flush();

        public abstract void SAPI_AddHeader(string header);

        /// <summary>
        /// The bool is marshalled as a single byte to match the native one-byte boolean.
        /// </summary>
        public abstract void SAPI_SendHeaders([MarshalAs(UnmanagedType.U1)] bool sendDefaultContentType, int statusCode, string statusLine);

        /// <summary>
        /// Fills at most length bytes of data with posted body data and returns how many were
        /// written; 0 is returned when none remain.
        /// </summary>
        public abstract int SAPI_ReadPost(byte[] data, int length);

        public abstract void SAPI_LogMessage(string message);

        private static string _serverApi = "ZalnoNo Web Server";
        private static string _hostingVersion = "1.0";
        private static string _phpIniPathOverride = null;
    }
}
