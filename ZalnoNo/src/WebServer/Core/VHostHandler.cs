/*
 * Routes each request to a location tree chosen by its Host header, falls back to the tree stored
 * as default, and rejects requests unless DoAction has started or continued it.
 */
using System;
using System.Collections;

namespace ZalnoNo.WebServer.Core
{
	internal sealed class VHostHandler : IHandler
	{
		/// <summary>
		/// The default handler sits in the same table under this key, so SetHandler with the name
		/// 'default' replaces it.
		/// </summary>
		private static readonly string _defaultKey = "default";
		private Hashtable _maps;
		/// <summary>
		/// Starts false, so requests get a service-unavailable error until a Start or Continue
		/// action arrives.
		/// </summary>
		private bool _accepting;
		
		public VHostHandler()
		{
			_maps = new Hashtable();
		}
		
		public void SetDefaultHandler(IHandler handler)
		{
			this._maps[_defaultKey] = handler;
		}
		
		public void SetHandler(string name, IHandler handler)
		{
			this._maps[name] = handler;
		}
		
		void IHandler.Handle(RequestData request)
		{
			if (!this._accepting) {
				request.Connection.MustClose = true;
				request.SendError(Err.SERVICE_UNAVAILABLE);
				return;
			}
			
			IHandler handler = null;
			string name = request.GetHeader(System.Net.HttpRequestHeader.Host);
			if (name != null) {
				// The whole header value must match exactly and case-sensitively, so 'site:8080'
				// does not find a handler registered as 'site'.
				handler = _maps[name] as IHandler;
			}
			
			if (handler == null) {
				handler = _maps[_defaultKey] as IHandler;
				if (handler == null) {
					request.SendError(Err.NOT_FOUND);
					request.Connection.MustClose = true;
					return;
				}
			}
			
			handler.Handle(request);
		}	
		
		void IHandler.DoAction(HandlerAction action)
		{
			ArrayList list = new ArrayList();
			// A tree registered under several names, such as the default key and a host, receives
			// the action once, and the accepting flag changes only after every tree has handled
			// it.
			foreach (DictionaryEntry de in this._maps) {
				IHandler h = de.Value as IHandler;
				if (!list.Contains(h)) {
					list.Add(h);
					h.DoAction(action);
				}
			}
			
			switch(action) {
				case HandlerAction.Start:
				case HandlerAction.Continue:
					_accepting = true;
					break;
				case HandlerAction.Stop:
				case HandlerAction.Pause:
					_accepting = false;
					break;
			}
		}		
	}
}
