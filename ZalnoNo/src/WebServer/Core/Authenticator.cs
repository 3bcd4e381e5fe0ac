/*
 * Checks HTTP Digest credentials for locations that require named users or groups, using an
 * in-memory table of users and their roles. Authenticate is the entry point. It calls
 * TryDigestAuth, which parses the Authorization header, recomputes the expected response with
 * MD5Digest and MD5Hash, and compares the client's nonce with the one GetNonce gives for the
 * current ten-minute window. A nonce is derived from the client's IP, a per-instance server key
 * and the window number. A table of used nonce counts, shared across requests and guarded by a
 * lock, refuses repeats within a window. On success the user is recorded on the request as a
 * Credential; on failure a challenge header is sent.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

using System.Collections;

namespace ZalnoNo.WebServer.Core
{
  internal sealed class Authenticator
  {
    /// <summary>
    /// Users keyed by name; AddUser replaces any entry with the same name.
    /// </summary>
    private Hashtable _users;
    /// <summary>
    /// Random per-instance values, so a new Authenticator yields new nonces and a new opaque
    /// string, and nonces issued by an earlier instance then fail the comparison in TryDigestAuth.
    /// </summary>
    private string _serverKey;
    private Regex _authDigestRE;
    private string _opaque;
    /// <summary>
    /// Keys "nonce:nc:cnonce" already accepted during the window stored in _takenWindow; only
    /// touched under a lock on this table.
    /// </summary>
    private Hashtable _taken;
    private long _takenWindow;

    [Serializable]
    public class Credential
    {
      private string _authType;
      private string _userName;
      private string _password;
      private string _realm;

      public Credential(string authType, string name, string password, string realm)
      {
        _authType = authType;
        _userName = name;
        _password = password;
        _realm = realm;
      }

      public string AuthType   { get { return _authType; } }
      public string UserName   { get { return _userName; } }
      public string Password   { get { return _password; } }
      public string Realm      { get { return _realm; } }
    }

    /// <summary>
    /// Password starts empty, and the role collection is created on the first AddRole, so IsInRole
    /// is false for a user with no roles.
    /// </summary>
    public class User
    {
      private StringCollection _roles;
      private string _name;
      private string _password;

      public User(string name)
      {
        _name = name;
        _password = "";
      }

      public void AddRole(string role)
      {
        if (_roles == null)
          _roles = new StringCollection();

        _roles.Add(role);
      }

      public string Name
      {
        get   { return _name; }
      }

      public string Password
      {
        get   { return _password; }
        set   { _password = value; }
      }

      public bool IsInRole(string role)
      {
        return _roles != null && _roles.Contains(role);
      }

    }

    public Authenticator()
    {
      _users = new Hashtable();
      _taken = new Hashtable();
      InitDigestAuth();
    }

    public void AddUser(User user)
    {
      _users[user.Name] = user;
    }

    private void InitDigestAuth()
    {
      // Each match gives the key in group 1. A quoted value lands in group 3 without its quotes;
      // an unquoted value is the bare token in group 2. For example username="u1" yields u1 from
      // group 3, and nc=00000001 yields 00000001 from group 2.
      _authDigestRE = new Regex("(\\w+)=(\"([^\"]+)\"|([^\"\\s,]+))");

      MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

      _serverKey = MD5Hash(md5, Guid.NewGuid().ToString());
      _opaque = MD5Hash(md5, Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Formats fmt with obj, hashes the ASCII bytes and returns 32 lowercase hex characters, two
    /// per hash byte. Initialize resets the provider, so one instance can serve several calls in a
    /// row, as in MD5Digest.
    /// </summary>
    private string MD5Hash(MD5CryptoServiceProvider md5, string fmt, params object[] obj)
    {
      byte[] b = System.Text.Encoding.ASCII.GetBytes(String.Format(fmt, obj));
      md5.Initialize();

      md5.TransformBlock(b, 0, b.Length, b, 0);
      // The final block is empty because all data already went through TransformBlock; md5.Hash is
      // only available after this call.
      md5.TransformFinalBlock(b, 0, 0);

      byte[] hash = md5.Hash;
      string r = "";
      for (int j = 0; j < 16; j++)
        r += String.Format("{0:x2}", hash[j]);
      return r;
    }


    /// <summary>
    /// With HA1 = MD5(user:realm:password) and HA2 = MD5(method:uri), the result is
    /// MD5(HA1:nonce:HA2) when no qop was sent, or MD5(HA1:nonce:nc:cnonce:qop:HA2) otherwise.
    /// Realm, nonce and uri are the values the client sent, so they equal what the client itself
    /// hashed.
    /// </summary>
    private string MD5Digest(string UserName, string Password, string Realm,
                             string Nonce, string Method, string Uri, 
                             string Qop, string CNonce, string NonceCount)
    {
      MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

      string hA1 = MD5Hash(md5, "{0}:{1}:{2}", UserName, Realm, Password);
      string hA2 = MD5Hash(md5, "{0}:{1}", Method, Uri);

      if (Qop == null)
        return MD5Hash(md5, "{0}:{1}:{2}", hA1, Nonce, hA2);
      else
        return MD5Hash(md5, "{0}:{1}:{2}:{3}:{4}:{5}", hA1, Nonce, NonceCount, CNonce, Qop, hA2);
    }

    // A nonce lasts for a window of ten minutes; after it a client is told that its nonce is stale.

    private static long NonceWindow()
    {
      // Integer division numbers ten-minute blocks of UTC time, so windows are aligned to the
      // clock. A nonce issued at 12:09:59 is stale one second later at 12:10:00, so the ten
      // minutes are an upper bound.
      return DateTime.UtcNow.Ticks / (10 * TimeSpan.TicksPerMinute);
    }

    private string GetNonce(RequestData Request)
    {
      long window = NonceWindow();
      // The hash depends only on remote IP, server key and window, so recomputing it gives the
      // same nonce. The per-connection property keyed by window only saves hashing on later
      // requests over the same connection.
      string nonce = Request.Connection.GetProperty("nonce" + window) as string;

      if (nonce == null)
      {
        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        nonce = MD5Hash(md5, "{0}:{1}:{2}", Request.Connection.RemoteIP, _serverKey, window);
        Request.Connection.SetProperty("nonce" + window, nonce);
      }

      return nonce;
    }

    private bool TryDigestAuth(RequestData Request, string realm, out User foundUser, out string wwwAuthenticate)
    {
      string authHeader = Request.GetHeader(HttpRequestHeader.Authorization);
      string nonce = GetNonce(Request);

      // Built before any check so the out value is set on every return path; the caller sends it
      // as the challenge when false is returned.
      wwwAuthenticate = String.Format("Digest realm=\"{0}\", qop=\"auth\", nonce=\"{1}\", opaque=\"{2}\"", 
                                        realm, nonce, _opaque);

      foundUser = null;

      // StringDictionary keys are case-insensitive and missing keys read as null, so an absent qop
      // passes null into MD5Digest. A repeated key keeps its last value.
      StringDictionary dict = new StringDictionary();

      if (authHeader != null)
      {
        for (Match m = _authDigestRE.Match(authHeader); m.Success; m = m.NextMatch())
        {
          string key = m.Groups[1].Value;
          string value = m.Groups[m.Groups[3].Success ? 3 : 2].Value;

          dict[key] = value;
        }

        string UserName = dict["username"];
        if (UserName != null)
        {
          User user = _users[UserName] as User;

          if (user != null)
          {
            string response = MD5Digest(user.Name, user.Password,
                                        dict["realm"], dict["nonce"],
                                        Request.Verb, dict["uri"],
                                        dict["qop"], dict["cnonce"], dict["nc"]);

            // Only a matching response selects a user; a wrong password, an unknown name or a
            // missing header all leave foundUser null.
            if (dict["response"] == response)
              foundUser = user;
          }
        }
      }

      if (foundUser == null)
      {
        return false;
      }

      // Checked after the response, so stale="true" is sent only when the credentials were right
      // but used a nonce from another window or server key, letting the client retry with the new
      // nonce.
      if (dict["nonce"] != nonce)
      {
        wwwAuthenticate += ", stale=\"true\"";
        return false;
      }

      // Each nonce count and client nonce is taken once, so a request sent again is refused.

      if (dict["qop"] != null)
      {
        // Concurrent requests share _taken, hence the lock. Clearing it on a new window is
        // possible because a nonce that passed the check above belongs to the current window, so
        // older keys could never match again.
        lock (_taken)
        {
          long window = NonceWindow();
          if (_takenWindow != window)
          {
            _taken.Clear();
            _takenWindow = window;
          }

          // For example the key "abc:00000001:xyz": a second request with the same nonce count and
          // client nonce returns false. Without qop, nothing is recorded.
          string key = String.Format("{0}:{1}:{2}", nonce, dict["nc"], dict["cnonce"]);
          if (_taken.ContainsKey(key))
            return false;
          _taken[key] = true;
        }
      }

      return true;
    }

    // returns true if we're authenticated to access this Location

    public bool Authenticate(RequestData Request, string realm)
    {
      Location location = Request.Location;

      // With neither a required user nor a required group, access is granted without asking for
      // credentials.
      if (String.IsNullOrEmpty(location.RequireUser) && String.IsNullOrEmpty(location.RequireGroup))
        return true;

      User user = null;
      string wwwAuthenticate;

      // On failure the user stays null and the challenge built by TryDigestAuth, possibly marked
      // stale, is sent unchanged.
      bool authenticated = TryDigestAuth(Request, realm, out user, out wwwAuthenticate);

      if (!authenticated)
      {
        Request.SendWWWAuthenticate(wwwAuthenticate);
        return false;
      }

      // authenticated by wrong user or group...

      char[] ch = ",".ToCharArray();

      bool match = false;

      if (!string.IsNullOrEmpty(location.RequireUser))
      {
        // RequireUser is split on commas and each entry compared exactly, case and spaces
        // included: "a, b" matches users "a" and " b". A user match skips the group check.
        foreach (string name in location.RequireUser.Split(ch))
        {
          if (name == user.Name)
          {
            match = true;
            break;
          }
        }
      }

      if (!match && !string.IsNullOrEmpty(location.RequireGroup))
      {
        foreach (string role in location.RequireGroup.Split(ch))
        {
          // Any one of the listed roles is enough.
          if (user.IsInRole(role))
          {
            match = true;
            break;
          }
        }
      }

      if (!match)
      {
        // A user who authenticated but isn't listed gets the same challenge again, so the client
        // may offer other credentials.
        Request.SendWWWAuthenticate(wwwAuthenticate);
        return false;
      }

      // Recorded on the request for later handlers; RequestLogger takes the user name from it.
      Request.Credential = new Credential("Digest", user.Name, user.Password, realm);

      return true;
    }
  }
}
