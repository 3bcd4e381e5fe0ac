/*
 * Defines a handler contract: Handle receives a RequestData, and DoAction receives start, stop,
 * pause or continue.
 */
using System.Net.Sockets;

namespace ZalnoNo.WebServer.Core
{
    enum HandlerAction : int
    {
        Start = 0,
        Stop = 1,
        Pause = 2,
        Continue = 3
    }
    interface IHandler
    {
        void Handle(RequestData request);
        void DoAction(HandlerAction action);
    }
}
