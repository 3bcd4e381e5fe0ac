/*
 * Writes one space-separated line per request to a daily file named from a prefix and the date.
 * Start and stop actions are reference counted, so the file opens on the first start and closes on
 * the last stop. Handle opens a new file when the local date changes, and both rotation and
 * writing happen under a lock on the logger.
 */
using System;
using System.Net;
using System.IO;
using System.Security.Principal;


namespace ZalnoNo.WebServer.Core
{
  internal sealed class RequestLogger : MarshalByRefObject, IHandler
  {
    private string _prefix;

    private TextWriter _writer;

    private int _refCnt;
    private bool _started;
    private DateTime _logStamp;
    private string _fileName;

    public RequestLogger(string prefix)
    {
      _prefix = prefix;
    }

    private TextWriter Writer
    {
      get { return _writer; }
    }

    private string LogEncode(string str)
    {
      // Missing values become "-" and spaces become "+", so each field stays a single space-free
      // token.
      if (String.IsNullOrEmpty(str))
        return "-";

      return str.Replace(' ', '+');
    }

    private void Start()
    {
      // Rotate logfile

      if (_started)
        return;

      _logStamp = DateTime.Now;
      // For example, prefix "logs/ex" gives "logs/exYYYYMMDD.log" with the current local date.
      _fileName = string.Format("{0}{1:yyyyMMdd}.log", _prefix, _logStamp);

      string logDir = Path.GetDirectoryName(_fileName);
      if (logDir.Length > 0 && !Directory.Exists(logDir))
        Directory.CreateDirectory(logDir);

      FileStream f = new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
      _writer = new StreamWriter(f);
      // Set before the header is written because LogWrite writes only once started.
      _started = true;

      // Append mode reopens the same day's file, so the header goes only into an empty file.
      if (f.Length == 0)
      {
        LogWrite("#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status");
      }
    }

    private void Stop()
    {
      if (_started)
      {
        _started = false;
        _writer.Close();
        _writer = null;
      }
    }

    // internal unprotected version (call within lock only)

    private void LogWrite(string format, params object[] args)
    {
      if (_started)
      {
        try
        {
          // A failed write is reported on the console and stops logging; later lines are dropped
          // until Start runs again at the next date change.
          Writer.WriteLine(format, args);
        }
        catch (Exception x)
        {
          Console.WriteLine("{0}", x);
          Stop();
          return;
        }
      }
    }

    void IHandler.DoAction(HandlerAction action)
    {
      switch (action)
      {
        default: 
           return;

        case HandlerAction.Start:
          // Post-increment and pre-decrement mean only the move from 0 opens the file and only the
          // return to 0 closes it.
          if (_refCnt++ == 0)
            Start();
          break;

        case HandlerAction.Stop:
          if (--_refCnt == 0)
            Stop();
          break;
      }
    }

    void IHandler.Handle(RequestData request)
    {
      DateTime now = DateTime.Now;

      string user = "-";

      // The credential is set by Authenticator on success; unauthenticated requests log "-".
      if (request.Credential != null)
        user = request.Credential.UserName.Replace(' ', '+');

      lock (this)
      {
        // The first request on a new local date closes the old file and opens the next one.
        if (now.Date != _logStamp.Date)
        {
          Stop();
          Start();
        }

        // Field order matches the #Fields header written by Start.
        LogWrite("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}", 
                  now,
                  request.Connection.LocalIP,
                  request.Verb, 
                  request.Uri.LocalPath,
                  request.GetQueryString("-"),
                  request.Connection.Port,
                  user,
                  request.Connection.RemoteIP,
                  LogEncode(request.GetHeader(HttpRequestHeader.UserAgent)),
                  LogEncode(request.GetHeader(HttpRequestHeader.Referer)),
                  request.StatusCode
                 );
      }
    }
  }
}
