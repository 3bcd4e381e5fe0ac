using System;

// Layouts shared with the engine library (stubs/php5ts holds the stand-in built here); each holds
// only the fields that this host uses.

internal struct _zend_ini_entry { }

/// <summary>The array that register_server_variables fills through php_register_variable.</summary>
internal struct _zval_struct { }

internal unsafe struct _zend_file_handle
{
    public sbyte* filename;
}

/// <summary>The host's own module: its per-thread globals and its callbacks (PhpEngine).</summary>
internal unsafe struct _zend_module_entry
{
    public sbyte* name;
    public sbyte* version;
    public int globals_size;
    public IntPtr globals_ctor;
    public IntPtr globals_dtor;
    public IntPtr module_shutdown_func;
    public IntPtr request_startup_func;
    public IntPtr request_shutdown_func;
}

/// <summary>The server API: the callbacks through which the engine reaches the request's SAPIBase.</summary>
internal unsafe struct _sapi_module_struct
{
    public sbyte* name;
    public sbyte* pretty_name;
    public IntPtr ub_write;
    public IntPtr flush;
    public IntPtr send_headers;
    public IntPtr send_header;
    public IntPtr read_post;
    public IntPtr read_cookies;
    public IntPtr register_server_variables;
    public IntPtr log_message;
    public sbyte* php_ini_path_override;
}

namespace ZalnoNo.PHP
{
    internal struct _zend_pws_globals
    {
        public sbyte initialized;
    }

    /// <summary>The request's server context: a GCHandle of the SAPIBase that serves it.</summary>
    internal struct Context
    {
        public int handle;
    }
}
