/*
 * Defines SAPIBase, the abstract request handler through which a host passes HTTP requests to the
 * embedded PHP engine and receives its output. Startup, called once, builds the server API and
 * module structures in unmanaged memory, points their hooks at static callbacks and starts the
 * engine; Shutdown stops the engine and frees that memory. Handle serves one request on the
 * calling thread by storing a GCHandle to the instance in the engine's server context. The static
 * callbacks then find the instance through FromContext and forward each call to its abstract or
 * virtual members. The static lists _allocated and _callbacks keep the buffers and delegates that
 * Startup gives the engine alive until Shutdown.
 */
using System;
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
    /// Subclasses supply request data through the Get members and perform output, headers, POST
    /// reads and logging through the SAPI_ members.
    /// </summary>
    public abstract class SAPIBase
    {
        /// <summary>
        /// Unmanaged ANSI copy of the Cookie header made by OnReadCookies; Handle frees it and
        /// resets it to null when the request ends.
        /// </summary>
        public unsafe sbyte* __cookie;

        public SAPIBase(){ }

        /// <summary>
        /// Startup copies ServerApi, HostingVersion and PHPIniPathOverride into unmanaged strings,
        /// so they must be set before Startup; later changes are not copied to the engine.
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
        /// Both header lookups return null unless GetRequestHeaders is overridden, because its
        /// default returns null.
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
        /// <summary>
        /// Returning null here makes OnRegisterVariables register no server variables.
        /// </summary>
        public virtual NameValueCollection GetServerVariables(){ return null; }
        public virtual WebHeaderCollection GetRequestHeaders(){ return null; }
        /// <summary>
        /// Called from OnWrite with a fresh copy of the engine's output; the return value goes
        /// straight back to the engine as the write result.
        /// </summary>
        public abstract int SAPI_Write(byte[] data, int length);

        public abstract void SAPI_Flush();

        public abstract void SAPI_AddHeader(string header);

        public abstract void SAPI_SendHeaders([MarshalAs(UnmanagedType.U1)] bool sendDefaultContentType, int statusCode, string statusLine);

        /// <summary>
        /// Called from OnReadPost with a buffer of the requested size; the return value is the
        /// number of bytes copied back, so it must not exceed length.
        /// </summary>
        public abstract int SAPI_ReadPost(byte[] data, int length);

        public abstract void SAPI_LogMessage(string message);

        /// <summary>
        /// Starts the engine once per process: thread resources, the server API, then the engine
        /// with this host's module.
        /// </summary>
        public static unsafe void Startup()
        {
            // Starts thread resources, then makes sure the calling thread's resources are
            // allocated before the server API starts.
            PhpEngine.tsrm_startup(1, 1, 0, null);
            PhpEngine.ts_resource_ex(0, null);

            // Tracked by Allocate so that Shutdown frees the structure.
            _sapi_module_struct* sapiModule = (_sapi_module_struct*)Allocate(sizeof(_sapi_module_struct));
            sapiModule->name = Ansi(ServerApi);
            sapiModule->pretty_name = Ansi(ServerApi);
            // Each hook is a delegate held by Callback. Flush goes to PhpEngine.FlushOutput, which
            // receives the raw server context instead of tsrm_ls.
            sapiModule->ub_write = Callback(new UbWriteFunc(OnWrite));
            sapiModule->flush = Callback(new FlushFunc(PhpEngine.FlushOutput));
            sapiModule->send_headers = Callback(new SendHeadersFunc(OnSendHeaders));
            sapiModule->send_header = Callback(new SendHeaderFunc(OnSendHeader));
            sapiModule->read_post = Callback(new ReadPostFunc(OnReadPost));
            sapiModule->read_cookies = Callback(new ReadCookiesFunc(OnReadCookies));
            sapiModule->register_server_variables = Callback(new RegisterVariablesFunc(OnRegisterVariables));
            sapiModule->log_message = Callback(new LogMessageFunc(OnLogMessage));
            // A null override stays null through Ansi.
            sapiModule->php_ini_path_override = Ansi(PHPIniPathOverride);
            PhpEngine.sapi_startup(sapiModule);

            // The one extra module registered with the engine. globals_size sets the per-thread
            // storage for _zend_pws_globals, which InitGlobals then marks initialized.
            _zend_module_entry* moduleEntry = (_zend_module_entry*)Allocate(sizeof(_zend_module_entry));
            moduleEntry->name = Ansi(ServerApi);
            moduleEntry->version = Ansi(HostingVersion);
            moduleEntry->globals_size = sizeof(_zend_pws_globals);
            moduleEntry->globals_ctor = Callback(new GlobalsFunc(PhpEngine.InitGlobals));
            moduleEntry->globals_dtor = Callback(new GlobalsFunc(PhpEngine.DestroyGlobals));
            moduleEntry->module_shutdown_func = Callback(new ModuleShutdownFunc(PhpEngine.ModuleShutdown));
            moduleEntry->request_startup_func = Callback(new RequestFunc(PhpEngine.ActivateRequest));
            moduleEntry->request_shutdown_func = Callback(new RequestFunc(PhpEngine.DeactivateRequest));
            // The 1 is the number of module entries at moduleEntry.
            if (PhpEngine.php_module_startup(sapiModule, moduleEntry, 1) != 0)
                throw new InvalidOperationException("php_module_startup failed");
        }

        /// <summary>
        /// Stops the server API, then thread resources. Only after that does it free the unmanaged
        /// structures and release the delegates, since the engine may use them until it is shut
        /// down.
        /// </summary>
        public static unsafe void Shutdown()
        {
            PhpEngine.sapi_shutdown();
            PhpEngine.tsrm_shutdown();
            foreach (IntPtr p in _allocated)
                Marshal.FreeHGlobal(p);
            _allocated.Clear();
            _callbacks.Clear();
        }

        /// <summary>
        /// Runs GetFilePathTranslated as one request, with this instance as its server context.
        /// </summary>
        public unsafe void Handle()
        {
            // The calling thread's resource array; callbacks receive the same pointer and read the
            // context through it in FromContext.
            void*** tsrm_ls = (void***)PhpEngine.ts_resource_ex(0, null);
            // SG(server_context) is the first field of the SAPI globals, the resource that
            // sapi_startup allocated first.
            void** sapiGlobals = (void**)(*tsrm_ls)[0];
            // The Context lives on this stack frame, so the pointer placed in the globals is valid
            // only while Handle runs; the finally block clears it before returning.
            Context context;
            // GCHandle.Alloc keeps this instance reachable and gives callbacks an integer they can
            // turn back into it.
            context.handle = (int)GCHandle.ToIntPtr(GCHandle.Alloc(this));
            sapiGlobals[0] = &context;
            // The script path is passed as an ANSI copy, which the finally block frees.
            IntPtr script = Marshal.StringToHGlobalAnsi(GetFilePathTranslated());
            try
            {
                // A nonzero result skips execution, but request shutdown still runs.
                if (PhpEngine.php_request_startup(tsrm_ls) == 0)
                {
                    _zend_file_handle file;
                    file.filename = (sbyte*)script;
                    PhpEngine.php_execute_script(&file, tsrm_ls);
                }
                PhpEngine.php_request_shutdown(null);
            }
            finally
            {
                // Clears the server context first, so nothing reads the handle after
                // FreeContextHandle frees it.
                sapiGlobals[0] = null;
                PhpEngine.FreeContextHandle(&context);
                Marshal.FreeHGlobal(script);
                // Frees any cookie copy OnReadCookies made, so the next request on this instance
                // starts with null.
                if (__cookie != null)
                {
                    Marshal.FreeHGlobal((IntPtr)__cookie);
                    __cookie = null;
                }
            }
        }

        /// <summary>
        /// Follows the same path Handle set up: first SAPI global, then the Context it points to,
        /// then its GCHandle. It is valid only while Handle runs on this thread.
        /// </summary>
        private static unsafe SAPIBase FromContext(void*** tsrm_ls)
        {
            Context* context = *(Context**)(*tsrm_ls)[0];
            return (SAPIBase)GCHandle.FromIntPtr((IntPtr)context->handle).Target;
        }

        private static unsafe int OnWrite(sbyte* str, uint length, void*** tsrm_ls)
        {
            // Engine output is copied into a managed array of exactly length bytes. For length 5,
            // the array holds 5 bytes, and SAPI_Write's result is returned as the count written.
            byte[] data = new byte[length];
            Marshal.Copy((IntPtr)str, data, 0, (int)length);
            return FromContext(tsrm_ls).SAPI_Write(data, (int)length);
        }

        private static unsafe int OnSendHeaders(byte sendDefaultContentType, int statusCode, sbyte* statusLine, void*** tsrm_ls)
        {
            // The engine's byte flag becomes a bool, with any nonzero value read as true; the hook
            // always returns 0.
            FromContext(tsrm_ls).SAPI_SendHeaders(sendDefaultContentType != 0, statusCode, Marshal.PtrToStringAnsi((IntPtr)statusLine));
            return 0;
        }

        private static unsafe void OnSendHeader(sbyte* header, void*** tsrm_ls)
        {
            FromContext(tsrm_ls).SAPI_AddHeader(Marshal.PtrToStringAnsi((IntPtr)header));
        }

        private static unsafe int OnReadPost(sbyte* buffer, uint count, void*** tsrm_ls)
        {
            // SAPI_ReadPost fills a managed buffer of count bytes, and only the n bytes it reports
            // are copied to the engine's buffer. For count 8192 and n 100, 100 bytes are copied
            // and 100 is returned.
            byte[] data = new byte[count];
            int n = FromContext(tsrm_ls).SAPI_ReadPost(data, (int)count);
            Marshal.Copy(data, 0, (IntPtr)buffer, n);
            return n;
        }

        /// <summary>The cookie string stays in __cookie until the request ends.</summary>
        private static unsafe sbyte* OnReadCookies(void*** tsrm_ls)
        {
            SAPIBase sapi = FromContext(tsrm_ls);
            string cookie = sapi.GetCookie();
            // With no cookie header the current __cookie is returned, which is null unless it was
            // set earlier in this request.
            if (cookie != null)
                sapi.__cookie = (sbyte*)Marshal.StringToHGlobalAnsi(cookie);
            return sapi.__cookie;
        }

        private static unsafe void OnRegisterVariables(_zval_struct* track_vars_array, void*** tsrm_ls)
        {
            NameValueCollection vars = FromContext(tsrm_ls).GetServerVariables();
            if (vars == null)
                return;
            // Entries with null values are skipped. Each name and value gets a temporary ANSI copy
            // that lives only for the php_register_variable call.
            foreach (string name in vars.AllKeys)
            {
                string value = vars[name];
                if (value == null)
                    continue;
                IntPtr n = Marshal.StringToHGlobalAnsi(name);
                IntPtr v = Marshal.StringToHGlobalAnsi(value);
                PhpEngine.php_register_variable((sbyte*)n, (sbyte*)v, track_vars_array, tsrm_ls);
                Marshal.FreeHGlobal(n);
                Marshal.FreeHGlobal(v);
            }
        }

        private static unsafe void OnLogMessage(sbyte* message, void*** tsrm_ls)
        {
            FromContext(tsrm_ls).SAPI_LogMessage(Marshal.PtrToStringAnsi((IntPtr)message));
        }

        /// <summary>Memory that the engine keeps until Shutdown frees it.</summary>
        private static IntPtr Allocate(int size)
        {
            IntPtr p = Marshal.AllocHGlobal(size);
            _allocated.Add(p);
            return p;
        }

        /// <summary>
        /// Null maps to null; other strings become ANSI copies recorded for Shutdown to free.
        /// </summary>
        private static unsafe sbyte* Ansi(string s)
        {
            if (s == null)
                return null;
            IntPtr p = Marshal.StringToHGlobalAnsi(s);
            _allocated.Add(p);
            return (sbyte*)p;
        }

        /// <summary>The delegate is kept alive for as long as the engine may call it.</summary>
        private static IntPtr Callback(Delegate d)
        {
            _callbacks.Add(d);
            return Marshal.GetFunctionPointerForDelegate(d);
        }

        /// <summary>
        /// Every delegate type uses cdecl so that its function pointer matches the engine's hook
        /// signatures.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int UbWriteFunc(sbyte* str, uint length, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void FlushFunc(void* server_context);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int SendHeadersFunc(byte sendDefaultContentType, int statusCode, sbyte* statusLine, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void SendHeaderFunc(sbyte* header, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int ReadPostFunc(sbyte* buffer, uint count, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate sbyte* ReadCookiesFunc(void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void RegisterVariablesFunc(_zval_struct* track_vars_array, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void LogMessageFunc(sbyte* message, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate void GlobalsFunc(_zend_pws_globals* globals, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int ModuleShutdownFunc(int type, int module_number, void*** tsrm_ls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int RequestFunc(void*** tsrm_ls);

        /// <summary>
        /// Filled by Allocate, Ansi and Callback during Startup; Shutdown frees and clears both
        /// lists.
        /// </summary>
        private static System.Collections.Generic.List<IntPtr> _allocated = new System.Collections.Generic.List<IntPtr>();
        private static System.Collections.Generic.List<Delegate> _callbacks = new System.Collections.Generic.List<Delegate>();

        /// <summary>
        /// Defaults used by Startup unless changed first; a null INI override means no override
        /// path is passed.
        /// </summary>
        private static string _serverApi = "ZalnoNo Web Server";
        private static string _hostingVersion = "1.0";
        private static string _phpIniPathOverride = null;
    }
}
