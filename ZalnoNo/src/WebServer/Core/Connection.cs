/*
 * Drives one accepted client socket through an asynchronous cycle of reading, header detection and
 * execution. The constructor arms one timer with the header timeout; BeginAuthenticate can first
 * wrap the stream in an SslStream, and OnAuthenticated then calls BeginReceive. OnDataAvailable
 * appends each read to _headerStream until a blank line ends the headers, then BeginExecute queues
 * OnExecute on the thread pool with a new RequestData. OnExecute runs the handler and then either
 * closes the connection or resets it and reads again. The timer is re-armed for each phase and
 * calls Close when it fires, as does any I/O failure.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Threading;
using System.Web;

namespace ZalnoNo.WebServer.Core
{
/// <summary>
/// Represents a client connection in which we would process
/// client (browser) request and send backs the proper response.
/// </summary>
internal sealed class Connection : MarshalByRefObject
{
	/// <summary>
	/// Limits one request's header bytes and sizes the read buffer; NeedsMoreData closes the
	/// connection when the accumulated headers would exceed it.
	/// </summary>
	internal static readonly int MaxHeaderBytes = 32768;  // 32K
	/// <summary>
	/// These initial values are overwritten from application settings in the constructor.
	/// </summary>
	private int AuthenticationTimeout = 30 * 1000; // 30 seconds
	private int HeaderTimeout = 30 * 1000; // 30 seconds
	/// <summary>
	/// -1 equals Timeout.Infinite, meaning no execution time limit.
	/// </summary>
	private int ExecTimeout = -1;
	private bool KeepAlive = true;
	
	/// <summary>
	/// Holds the NetworkStream, or after BeginAuthenticate the SslStream wrapping it; every read,
	/// write and Close goes through it.
	/// </summary>
	private Stream _stream;
	private SslStream _sslStream;
	private IPEndPoint _localEndPoint;
	private IPEndPoint _remoteEndPoint;
	/// <summary>
	/// Collects the current request's header bytes across reads; ResetRequest empties it between
	/// keep-alive requests.
	/// </summary>
	private MemoryStream _headerStream;
	private byte[] _buffer;
	private AsyncCallback _readCallback;
	/// <summary>
	/// A single one-shot timer covers the authentication, header and execution phases in turn.
	/// </summary>
	private Timer _timer;
	private WaitCallback _execCallback;
	private IHandler _handler;
	
	private bool _mustClose;
	private bool _headersSent;
	private bool _closed;
	private bool _isSecure;
	private X509Certificate2 _subjectCertificate;
	private X509Certificate2 _issuerCertificate;  
	
	private Hashtable _properties;
	
	
	internal Connection(TcpListener listener, Socket socket, IHandler handler)
	{
		this.HeaderTimeout = Properties.Settings.Default.headerTimeout;	
		this.AuthenticationTimeout = Properties.Settings.Default.authenticationTimeout;	
		this.ExecTimeout = Properties.Settings.Default.executionTimeout;	
		this.KeepAlive = Properties.Settings.Default.keepAlive;	

		
		// The NetworkStream owns the socket, so closing the stream also closes the socket.
		this._stream = new NetworkStream(socket, true);
		this._closed = false;
		this._isSecure = false;
		this._handler = handler;
		this._localEndPoint = socket.LocalEndPoint as IPEndPoint;					
		this._remoteEndPoint = socket.RemoteEndPoint as IPEndPoint;					
		this._headerStream = new MemoryStream();
		this._buffer = new byte[MaxHeaderBytes];
		this._readCallback = new AsyncCallback(OnDataAvailable);
		this._execCallback = new WaitCallback(OnExecute);
		// The timer starts immediately, so a client that sends nothing is closed once the header
		// timeout runs out.
		this._timer = new Timer(new TimerCallback(OnTimeout), null, this.HeaderTimeout, Timeout.Infinite);
	}
	
	/// <summary>
	/// The handshake has its own timeout, and BeginReceive switches to the header timeout after it
	/// succeeds.
	/// </summary>
	internal void BeginAuthenticate(X509Certificate certificate, 
									bool clientCertificateRequired)
	{
		this._timer.Change(this.AuthenticationTimeout, Timeout.Infinite);
		
		this._sslStream = new SslStream(this._stream, false, 
							new RemoteCertificateValidationCallback(this.OnRemoteCertificateValidation));
		// From here, reads and writes go through TLS. Because leaveInnerStreamOpen is false,
		// closing the SslStream also closes the network stream.
		this._stream = this._sslStream;
		try {
			this._sslStream.BeginAuthenticateAsServer(certificate, clientCertificateRequired, 
								SslProtocols.None, false, new AsyncCallback(this.OnAuthenticated), null);
		}
		catch {
			this.Close();
		}
	
	}
		
	internal void BeginReceive()
	{
		try {
			this._timer.Change(this.HeaderTimeout, Timeout.Infinite);
			// The timer is re-armed before each read, so the header timeout limits the wait for
			// each read rather than for the whole header.
			this._stream.BeginRead(this._buffer, 0, MaxHeaderBytes, _readCallback, null);
		}
		catch {
			this.Close();
		}
	}

	private void BeginExecute()
  	{
		try {
			// The execution timeout replaces the header timer; if it fires while the handler runs,
			// Close shuts the stream under it.
			this._timer.Change(this.ExecTimeout, Timeout.Infinite);
			RequestData request = new RequestData(this, this._headerStream);
			request.SubjectCertificate = this._subjectCertificate;
			request.IssuerCertificate = this._issuerCertificate;
			// The request is handled on a thread-pool thread, not on the I/O callback thread.
			ThreadPool.QueueUserWorkItem(this._execCallback, request);	
		}
		catch {
			this.Close();
		}
  	}
	
	private void OnAuthenticated(IAsyncResult result)
	{
		try {
			this._sslStream.EndAuthenticateAsServer(result);
			this._isSecure = true;
			this.BeginReceive();
		}
		catch {
			this.Close();
		}
 	}
	
	private void OnTimeout(object state)
	{
		this.Close();
	}

	
	private void OnDataAvailable(IAsyncResult result)
  	{
		int n = 0;
		try {
			// A failed EndRead leaves n at 0 and is treated as the client having closed the
			// connection.
			n = _stream.EndRead(result);
		}
		catch{}
		
  		if (n == 0) {
    		Close();
    		return;
		}
		
		if (NeedsMoreData(_buffer, n)) {
    		this.BeginReceive();
    		return;
  		}
		
		BeginExecute();
  	}
	
	private void OnExecute(object state)
  	{
		RequestData request = (RequestData)state;	

		// Skips the request when a timeout or an I/O error has already closed the connection.
		if (this.Connected) {
			this.ProcessRequest(request);
		
			if (this.MustClose) {
				this.Close();
			}
			else {
				// Clears the header bytes and re-arms the header timeout to read the next request
				// on the same connection.
				this.ResetRequest();
				this.BeginReceive();
			}	
	  	}			
	}	
	
	/// <summary>
	/// Records the client certificate and its issuer when the chain has them; BeginExecute copies
	/// both into each RequestData.
	/// </summary>
	private bool OnRemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
	{
		this._subjectCertificate = this._issuerCertificate = null;
		if (chain != null) {
			if (chain.ChainElements.Count > 0) {
				this._subjectCertificate = chain.ChainElements[0].Certificate;
			}
			if (chain.ChainElements.Count > 1) {
				this._issuerCertificate = chain.ChainElements[1].Certificate;
			}
		}
		
		// Every policy error except a missing client certificate rejects the handshake. With
		// RemoteCertificateNotAvailable alone the masked value is None and the handshake proceeds,
		// but adding RemoteCertificateChainErrors makes it fail.
		return (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.None;
	}

	private void ResetRequest()
	{
		this._headersSent = false;
		_headerStream.Seek(0, SeekOrigin.Begin);
		_headerStream.SetLength(0); //reset
	}
	
	/// <summary>
	/// Returns false once the accumulated bytes contain LF LF or LF CR LF, which also matches the
	/// end of CRLF CRLF; the scan restarts from the first byte on every read. When zero bytes
	/// arrive, or the headers would exceed MaxHeaderBytes, it closes the connection and returns
	/// false.
	/// </summary>
	private bool NeedsMoreData(byte[] data, int dataLength)
	{
		if (dataLength == 0 || (dataLength + _headerStream.Length) > MaxHeaderBytes) {
	  		Close();
	  		return false;
		}
	  		
		// append data to header stream to be parsed later
		_headerStream.Write(data, 0, dataLength);
		
		// check if we have a blank line
		byte[] buf = _headerStream.GetBuffer();
		// GetBuffer returns the whole backing array, which can be longer than the data, so the
		// scan is bounded by Length.
		int end = (int)_headerStream.Length;
		for (int i = 0; i < end - 1; i++) {
			// LF CR LF, LF LF
			if (buf[i] == 10) { //\n
				if (buf[i+1] == 13 && i + 2 < end && buf[i+2] == 10) // "\n\r\n"
					return false;
				if (buf[i+1] == 10) // "\n\n"
					return false;
			}
		}
  		return true;
	}

	private void ProcessRequest(RequestData request)
  	{
		
		try {
			// An invalid request, a protocol other than HTTP/1.1 or a missing Host header marks
			// the connection to close after this response; a valid HTTP/1.0 request is still
			// handled.
			if (!request.Valid || request.Proto != "HTTP/1.1" || request.GetHeader(HttpRequestHeader.Host) == null)
				this.MustClose = true;            
			
			if (!request.Valid) {
				request.SendError(Err.BAD_REQUEST);
			}
			else {
				_handler.Handle(request);
				// When the handler sent nothing, the client gets a not-found error.
				if (!request.HeadersSent) {
					request.SendError(Err.NOT_FOUND);
				}
			}	
            Flush();            
		}
		
		catch(HttpException ex) {
			// Once headers are out no error page can be sent, so closing the connection ends the
			// partial response.
			if (this.HeadersSent) {
				this.MustClose = true;
			}
			else {
			    request.SendError(ex.GetHttpCode(), ex.Message);
			}
		}
		
		catch(System.Net.Sockets.SocketException) {
			MustClose = true;
		}
		catch(Exception) {
			if (this.HeadersSent) {
				this.MustClose = true;
			}
			else {
			    request.SendError(Err.SERVER_ERROR, HttpWorkerRequest.GetStatusDescription(Err.SERVER_ERROR));
			}
		}
  	}
	#region internal methods
	/// <summary>
	/// On failure the connection is closed and 0 is returned, which callers see the same as end of
	/// stream.
	/// </summary>
	public int Read([In, Out] byte[] buffer, int offset, int count)
	{
		int n = 0;
		try {
			n = this._stream.Read(buffer, offset, count);
		}
		catch {
			this.Close();
		}
		return n;
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		try { 
			this._stream.Write(buffer, offset, count);
		}
		catch { 
			this.Close();
		}
	}	
	
	public void Flush()
	{
		try {
   			this._stream.Flush();
		}
		catch {
			this.Close();
		}
	}
	#endregion
	
	#region Properties
	public bool Connected
	{
		get {
			return ! _closed;
		}
	}
		
	/// <summary>
	/// When keepAlive is false in settings, every request closes the connection, whatever the
	/// setter stored.
	/// </summary>
	public bool MustClose
	{
		get {
			return !KeepAlive || _mustClose;
		}
		set {
			_mustClose = value;
		}
	}

	public bool IsSecure
	{
		get {
			return this._isSecure;
		}
	}
	
	internal bool HeadersSent
	{
		get {
			return _headersSent;
		}
		set {
			_headersSent = value;
		}
	}
	
	public string LocalIP
	{
		get {
			return this._localEndPoint.Address.ToString();
		}
	}
	
	public string RemoteIP
	{
		get {
			return this._remoteEndPoint.Address.ToString();
		}
	}	

	public int Port
	{
		get {
			return this._localEndPoint.Port;
		}
	}
	#endregion
	
	/// <summary>
	/// _closed makes repeated calls do nothing; the timer is disposed so it cannot fire again, and
	/// exceptions raised while closing are swallowed.
	/// </summary>
	public void Close()
	{
	  	try {
			if (!_closed) {
	    		_closed = true;
	    		_stream.Close(); 
	  			this._timer.Dispose();
			}
	  	}
		catch{}
	}
	
	#region Properties
	
	/// <summary>
	/// Store the given property (key = value) in the connection object.
	/// The property will be removed when the connection object is destroyed.
	/// </summary>
	/// <param name="key">Property's name</param>
	/// <param name="value">Property's value</param>
	public void SetProperty(object key, object value)
	{
		// The table is created on the first SetProperty, so GetProperty returns null for every key
		// until then.
		if (_properties == null) {
			_properties = new Hashtable ();
		}
		_properties[key] = value;
	}
	
	/// <summary>
	/// Retrieve the given property (key) from the connection object.
	/// </summary>
	/// <param name="key">Property's name</param>
	public object GetProperty(object key)
	{
		if (_properties != null)
			return _properties[key];
		return null;
	}
	#endregion
	
	public override object InitializeLifetimeService()
	{
		return null; //allow this object to live forever
	}
}
}
