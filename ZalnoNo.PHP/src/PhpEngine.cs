/*
 * Binds the host to the php5ts engine library through cdecl imports and supplies the native hooks
 * the engine calls back into. SAPIBase.Startup hands ModuleShutdown, ActivateRequest,
 * DeactivateRequest, InitGlobals and DestroyGlobals to the engine as module hooks, and FlushOutput
 * as the server API flush hook. SAPIBase.Handle calls the imports that start and end a request,
 * and calls FreeContextHandle when the request ends. FlushOutput and FreeContextHandle share one
 * layout: the server context is a Context whose first field is a GCHandle, stored as an int, to
 * the SAPIBase instance serving the request.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// All members are static: the imports are called directly by SAPIBase, and the internal methods
/// are passed to the engine as function pointers.
/// </summary>
internal class PhpEngine{
    /// <summary>
    /// Each import uses cdecl to match the engine's C exports, and SuppressUnmanagedCodeSecurity
    /// skips the security stack walk on each call.
    /// </summary>
    [DllImport("php5ts", EntryPoint = "php_info_print_table_end", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void php_info_print_table_end();

    [DllImport("php5ts", EntryPoint = "zend_register_ini_entries", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int zend_register_ini_entries(_zend_ini_entry* ini_entry, int module_number, void*** tsrm_ls);

    [DllImport("php5ts", EntryPoint = "_array_init", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _array_init(_zval_struct* arg);

    [DllImport("php5ts", EntryPoint = "sapi_shutdown", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void sapi_shutdown();

    [DllImport("php5ts", EntryPoint = "php_info_print_table_start", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void php_info_print_table_start();

    [DllImport("php5ts", EntryPoint = "php_info_print_table_colspan_header", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void php_info_print_table_colspan_header(int num_cols, sbyte* header);

    [DllImport("php5ts", EntryPoint = "php_execute_script", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int php_execute_script(_zend_file_handle* primary_file, void*** tsrm_ls);

    [DllImport("php5ts", EntryPoint = "display_ini_entries", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void display_ini_entries(_zend_module_entry* module);

    [DllImport("php5ts", EntryPoint = "php_body_write", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int php_body_write(sbyte* str, uint str_length, void*** tsrm_ls);

    [DllImport("php5ts", EntryPoint = "php_register_variable", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void php_register_variable(sbyte* var, sbyte* val, _zval_struct* track_vars_array, void*** tsrm_ls);

    [DllImport("php5ts", EntryPoint = "add_assoc_string_ex", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int add_assoc_string_ex(_zval_struct* arg, sbyte* key, uint key_length, sbyte* str, int duplicate);

    /// <summary>
    /// Startup passes its server API structure and one extra module entry, and throws on any
    /// nonzero result.
    /// </summary>
    [DllImport("php5ts", EntryPoint = "php_module_startup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int php_module_startup(_sapi_module_struct* sf, _zend_module_entry* additional_modules, uint num_additional_modules);

    [DllImport("php5ts", EntryPoint = "tsrm_shutdown", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void tsrm_shutdown();

    /// <summary>
    /// Handle runs the script only when this returns 0.
    /// </summary>
    [DllImport("php5ts", EntryPoint = "php_request_startup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int php_request_startup(void*** tsrm_ls);

    /// <summary>
    /// With id 0 and a null thread id this yields the calling thread's resource array, which Handle
    /// uses as tsrm_ls.
    /// </summary>
    [DllImport("php5ts", EntryPoint = "ts_resource_ex", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* ts_resource_ex(int id, uint* th_id);

    [DllImport("php5ts", EntryPoint = "sapi_startup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void sapi_startup(_sapi_module_struct* sf);

    /// <summary>
    /// Startup calls this first, with one expected thread, one expected resource, debug level 0 and
    /// no debug file.
    /// </summary>
    [DllImport("php5ts", EntryPoint = "tsrm_startup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int tsrm_startup(int expected_threads, int expected_resources, int debug_level, sbyte* debug_filename);

    [DllImport("php5ts", EntryPoint = "php_request_shutdown", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void php_request_shutdown(void* dummy);

    [DllImport("php5ts", EntryPoint = "zend_unregister_ini_entries", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zend_unregister_ini_entries(int module_number, void*** tsrm_ls);

    /// <summary>
    /// Registered as the module's shutdown hook; it drops the INI entries registered under
    /// module_number and returns 0, the engine's success value.
    /// </summary>
    internal unsafe static int ModuleShutdown(int type, int module_number, void*** tsrm_ls){
        zend_unregister_ini_entries(module_number, tsrm_ls);
        return 0;
    }

    /// <summary>
    /// The request start and end hooks do no work and report success by returning 0.
    /// </summary>
    internal unsafe static int ActivateRequest(void*** tsrm_ls){
        return 0;
    }

    internal unsafe static int DeactivateRequest(void*** tsrm_ls){
        return 0;
    }

    /// <summary>
    /// The engine passes the server context that Handle stored. The first int of that context is
    /// Context.handle, which is turned back into a GCHandle so the flush can be forwarded to that
    /// SAPIBase. A null context, as after Handle clears it, is ignored.
    /// </summary>
    internal unsafe static void FlushOutput(void* server_context){
        if(server_context != null){
            // The int is widened to IntPtr before the GCHandle cast, the reverse of how Handle
            // stored it.
            int handleValue = *(int*)server_context;
            IntPtr handlePtr = (IntPtr)handleValue;
            GCHandle hnd = (GCHandle)handlePtr;
            ZalnoNo.PHP.SAPIBase sapi = (ZalnoNo.PHP.SAPIBase)hnd.Target;
            sapi.SAPI_Flush();
        }
    }

    /// <summary>
    /// Marks the per-thread globals initialized; all other fields are left as the engine
    /// allocated them.
    /// </summary>
    internal unsafe static void InitGlobals(ZalnoNo.PHP._zend_pws_globals* pws_globals, void*** tsrm_ls){
        pws_globals->initialized = 1;
    }

    /// <summary>
    /// Registered as the globals destructor; it has nothing to release because InitGlobals only
    /// sets a flag.
    /// </summary>
    internal unsafe static void DestroyGlobals(ZalnoNo.PHP._zend_pws_globals* pws_globals, void*** tsrm_ls){}

    /// <summary>
    /// Frees the handle kept in the context and zeroes that slot, so a later
    /// FlushOutput sees 0 there instead of a freed handle. This must run only once per handle,
    /// since freeing the same handle twice throws.
    /// </summary>
    internal unsafe static void FreeContextHandle(ZalnoNo.PHP.Context* context){
        IntPtr handlePtr = new IntPtr(context->handle);
        GCHandle hnd = (GCHandle)handlePtr;
        hnd.Free();
        context->handle = 0;
    }
}
