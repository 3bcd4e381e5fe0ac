/*
 * Lists request permission kinds, GET through BROWSE plus OTHER, numbered zero to five.
 */
using System.Net.Sockets;

namespace ZalnoNo.WebServer.Core
{
    enum LocationPermission
    {
        GET = 0,
        PUT = 1,
        POST = 2,
        DELETE = 3,
        BROWSE = 4,
        OTHER = 5
    }
}
