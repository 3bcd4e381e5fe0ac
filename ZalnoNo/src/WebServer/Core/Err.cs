/*
 * Names the HTTP status codes the server sends, grouped as success and redirect, client errors and
 * server errors. They are static readonly fields, so callers read them at run time instead of
 * compiling in constants.
 */
namespace ZalnoNo.WebServer.Core
{
  internal static class Err
  {
    public static readonly int DOCUMENT_FOLLOWS   = 200;
    public static readonly int REDIRECT = 302;
    public static readonly int USE_LOCAL_COPY   = 304;

    public static readonly int BAD_REQUEST   = 400;
    public static readonly int AUTH_REQUIRED = 401;
    public static readonly int FORBIDDEN     = 403;
    public static readonly int NOT_FOUND     = 404;
    public static readonly int METHOD_NOT_ALLOWED    = 405;

    public static readonly int SERVER_ERROR    = 500;
    public static readonly int NOT_IMPLEMENTED = 501;
    public static readonly int SERVICE_UNAVAILABLE    = 503;
  }
}
