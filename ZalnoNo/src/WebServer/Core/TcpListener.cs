/*
 * Listens for IPv4 TCP clients on IPAddress and Port, which default to any address and 80, and
 * gives each accepted socket to a new Connection with the configured handler. DoAction drives the
 * lifecycle. Start starts the handler before binding and stops it again if socket setup fails,
 * Stop closes the socket and stops the handler, and Pause and Continue only flip a flag and
 * forward to the handler. Accepting runs as a chain of BeginAccept callbacks, each arming the next
 * while _started is true. When Certificate is set, each connection starts TLS authentication
 * before it receives.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace ZalnoNo.WebServer.Core {
    #region TcpListener
    internal sealed class TcpListener : MarshalByRefObject
    {
        public TcpListener ()
        {
        }

        public IPAddress IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        public bool ClientCertificateRequired
        {
            get { return _clientCertificateRequired; }
            set { _clientCertificateRequired = value; }
        }

        public IHandler Handler
        {
            get { return _handler; }
            set { _handler = value; }
        }

        public void DoAction(HandlerAction action)
        {
            switch (action) {
            case HandlerAction.Start:
                // Start needs a handler, and a repeated Start is ignored.
                if (!_started) {
                    if (_handler == null) {
                        throw new InvalidOperationException();
                    }

                    _handler.DoAction (HandlerAction.Start);

                    try {
                        // _socket is cleared first so the catch block closes only a socket this
                        // attempt created.
                        _socket = null;
                        _socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                        _socket.Bind (new IPEndPoint (IPAddress, Port));
                        // A backlog of int.MaxValue asks for the largest queue the system allows.
                        _socket.Listen (int.MaxValue);

                        _socket.BeginAccept (OnAcceptedClient, null);
                        _started = true;

                        Console.WriteLine ("Listening at {0}:{1}", IPAddress, Port);
                    }
                    catch {
                        if (_socket != null) {
                            _socket.Close ();
                            _socket = null;
                        }
                        _handler.DoAction (HandlerAction.Stop);

                        throw;
                    }
                }
                break;

            case HandlerAction.Stop:
                if (_started) {
                    // _started is cleared before the socket closes, so the pending accept callback
                    // fails on the closed socket and does not start another accept.
                    _started = false;

                    _socket.Close ();

                    _handler.DoAction (HandlerAction.Stop);
                }
                break;

            case HandlerAction.Pause:
                if (_started && !_paused) {
                    _paused = true;

                    _handler.DoAction (HandlerAction.Pause);
                }
                break;

            case HandlerAction.Continue:
                if (_paused) {
                    _paused = false;

                    _handler.DoAction (HandlerAction.Continue);
                }
                break;
            }
        }

        /// <summary>
        /// A failed EndAccept, such as after Stop has closed the socket, leaves client null and no
        /// Connection is made. If starting the next accept throws, _started is cleared and the
        /// chain ends.
        /// </summary>
        private void OnAcceptedClient (IAsyncResult result) {
            Socket client = null;

            try {
                client = _socket.EndAccept (result);
            }
            catch {
            }

            if (client != null) {

                Connection connection = new Connection (this, client, _handler);

                if (Certificate != null) {
                    connection.BeginAuthenticate (Certificate, ClientCertificateRequired);
                }
                else {
                    connection.BeginReceive ();
                }
            }

            if (_started) {
                try {
                    _socket.BeginAccept (OnAcceptedClient, null);
                }
                catch {
                    _started = false;
                }
            }
        }

        public override object InitializeLifetimeService () {
            // Returning null gives this object an unlimited remoting lifetime, so a proxy to it
            // does not expire.
            return null;
        }

        private Socket      _socket;
        private IPAddress   _ipAddress = IPAddress.Any;
        private int         _port = 80;

        private bool        _started;
        private bool        _paused;

        private IHandler    _handler;

        private X509Certificate2 _certificate;
        private bool        _clientCertificateRequired;
    }
    #endregion
}
