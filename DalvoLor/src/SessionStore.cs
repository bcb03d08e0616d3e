/*
 * Keeps a sign-in token and a JSON snapshot tied to that token in two files under one root folder.
 * Each file is encrypted with DPAPI for the current user and written through a temporary file.
 * Every public member locks the same gate object. Reads go through Load, which decrypts the token,
 * and then ReadSnapshot, which accepts the profile file only when its prefix, its account and its
 * token all match. Both keep a cache keyed by a file stamp of length and last-write ticks, so an
 * unchanged file is not decrypted again. The account-center payload, online-session credentials
 * and product-access entries survive only while the token stays the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DalvoLor;

public sealed class SessionStore
{
    /// <summary>
    /// The same entropy goes to both Protect and Unprotect, so changing it makes existing files
    /// fail to decrypt. ReadSnapshot then returns an empty snapshot.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalvoLor.Platform.Session.v1");
    private readonly string sessionPath;
    private readonly string profilePath;
    private readonly object gate = new();
    /// <summary>
    /// Load hands back this cached token while session.bin's stamp still equals tokenStamp, and
    /// falls back to it when reading fails.
    /// </summary>
    private string lastReadableToken = "";
    private string tokenStamp = "";
    /// <summary>
    /// These three fields cache the snapshot JSON (without the prefix), the token it belongs to and
    /// the profile stamp. ForgetSnapshot blanks all three together.
    /// </summary>
    private string snapshotStamp = "";
    private string snapshotOwner = "";
    private string snapshotJson = "";
    /// <summary>
    /// The prefix is added before encryption. ReadSnapshot rejects any plaintext that does not
    /// start with it by ordinal comparison.
    /// </summary>
    private const string SnapshotPrefix = "YGY-SESSION-2\n";

    public SessionStore() : this(PlatformLocations.LocalPlatformRoot) { }
    internal SessionStore(string root)
    {
        Directory.CreateDirectory(root);
        sessionPath = Path.Combine(root, "session.bin");
        profilePath = Path.Combine(root, "account-profile.bin");
    }
    internal string AccessRevision => LocalAccessRevision.Read(Path.GetDirectoryName(sessionPath));

    public void Save(string token) => Save(new AccountSession { Token = token });
    public void Save(AccountSession session)
    {
        lock (gate)
        {
            // A blank token means sign-out: both files are deleted instead of being written.
            if (string.IsNullOrWhiteSpace(session.Token)) { Clear(); return; }
            // The previous snapshot is read before the token file is overwritten, so
            // previous.Session.Token is still the old token, or "" if there is none.
            var previous = ReadSnapshot();
            if (previous.Session.Token != session.Token) LocalAccessRevision.Change(Path.GetDirectoryName(sessionPath));
            // The token file is written before the snapshot, so any later Load returns the new
            // token and the snapshot owner matches it.
            WriteProtected(sessionPath, session.Token);
            lastReadableToken = session.Token;
            tokenStamp = Stamp(sessionPath);
            // Saving token "B" over "A" writes an empty account center and empty maps, so data
            // from "A" is not carried over. Saving the same token again keeps them.
            WriteSnapshot(new SessionSnapshot {
                Session = session,
                AccountCenter = previous.Session.Token == session.Token ? previous.AccountCenter : "",
                OnlineSession = previous.Session.Token == session.Token ? previous.OnlineSession : new Dictionary<string,object>(),
                ProductAccess = previous.Session.Token == session.Token ? previous.ProductAccess : new Dictionary<string, SessionBrokerResponse>()
            });
            if (previous.Session.Token != session.Token) LocalAccessRevision.Change(Path.GetDirectoryName(sessionPath));
        }
    }
    public AccountSession? LoadSavedSession()
    {
        lock (gate)
        {
            var session = ReadSnapshot().Session;
            // This returns null unless both the token and Account.Id are non-blank. A mismatched
            // or unreadable snapshot has no Account, so it also gives null.
            return !string.IsNullOrWhiteSpace(session.Token) && !string.IsNullOrWhiteSpace(session.Account?.Id) ? session : null;
        }
    }
    public bool RefreshProfile(AccountSession session)
    {
        lock (gate) {
            // The session object is replaced only while the token on disk equals session.Token.
            // The other snapshot parts are kept.
            if (string.IsNullOrWhiteSpace(session.Token) || Load() != session.Token) return false;
            var snapshot = ReadSnapshot(); snapshot.Session = session; WriteSnapshot(snapshot); return true;
        }
    }

    public string LoadAccountCenter(string token)
    {
        // A blank token or a mismatch returns "" rather than another token's payload.
        lock (gate) { var snapshot = ReadSnapshot(); return !string.IsNullOrWhiteSpace(token) && snapshot.Session.Token == token ? snapshot.AccountCenter : ""; }
    }

    public void SaveAccountCenter(string token, string payload)
    {
        lock (gate) {
            var snapshot = ReadSnapshot();
            if (string.IsNullOrWhiteSpace(token) || snapshot.Session.Token != token) return;
            snapshot.AccountCenter = payload;
            WriteSnapshot(snapshot);
        }
    }
    public sealed class SessionSnapshot {
        public AccountSession Session { get; set; } = new();
        public string AccountCenter { get; set; } = "";
        public Dictionary<string, SessionBrokerResponse> ProductAccess { get; set; } = new();
        public Dictionary<string, object> OnlineSession { get; set; } = new();
    }
    private void WriteSnapshot(SessionSnapshot snapshot)
    {
        // The serialized JSON is also cached, so CachedSnapshot can rebuild the snapshot without
        // decrypting the file.
        var payload = new JavaScriptSerializer().Serialize(snapshot);
        WriteProtected(profilePath, SnapshotPrefix + payload);
        snapshotOwner = snapshot.Session.Token;
        snapshotJson = payload;
        snapshotStamp = Stamp(profilePath);
    }
    /// <summary>
    /// The stamp has the form "length:ticks", and "" means the file is missing. Callers treat an
    /// empty stamp as never matching.
    /// </summary>
    private static string Stamp(string path) { var info = new FileInfo(path); if (!info.Exists) return ""; return info.Length.ToString()+":"+info.LastWriteTimeUtc.Ticks.ToString(); }
    private void ForgetSnapshot() => snapshotOwner = snapshotJson = snapshotStamp = "";
    /// <summary>
    /// The cache is deserialized into a new object on each call, so a caller that mutates the
    /// result leaves the cached JSON unchanged.
    /// </summary>
    private SessionSnapshot CachedSnapshot(string token) => snapshotOwner != token || snapshotJson.Length == 0 ? new SessionSnapshot() : new JavaScriptSerializer().Deserialize<SessionSnapshot>(snapshotJson)!;

    private static void WriteProtected(string path, string value)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        // A unique temporary name sits next to the target, so Replace or Move stays on the same
        // volume. The finally block removes a leftover temporary file if writing or replacing
        // throws.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temporaryPath, bytes);
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        } finally {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public string Load()
    {
        lock (gate) {
            // A missing token file resets all caches and returns "".
            if (!File.Exists(sessionPath)) { tokenStamp = lastReadableToken = ""; ForgetSnapshot(); return ""; }
            // IO, access and decryption failures return the last token that was read, so a locked
            // file does not look like a sign-out.
            try {
                string currentStamp = Stamp(sessionPath);
                if (currentStamp.Length != 0 && currentStamp == tokenStamp) return lastReadableToken;
                string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(sessionPath), Entropy, DataProtectionScope.CurrentUser));
                // When a different token is read, the snapshot cached for the old token is
                // dropped.
                if (token != lastReadableToken) ForgetSnapshot();
                tokenStamp = currentStamp;
                return lastReadableToken = token;
            }
            catch (IOException) { return lastReadableToken; }
            catch (UnauthorizedAccessException) { return lastReadableToken; }
            catch (CryptographicException) { return lastReadableToken; }
        }
    }

    private SessionSnapshot ReadSnapshot()
    {
        // Callers already hold gate. Monitor locks are reentrant, so the lock inside Load does not
        // block.
        string token = Load();
        if (string.IsNullOrWhiteSpace(token) || !File.Exists(profilePath)) { ForgetSnapshot(); return new SessionSnapshot(); }
        try { string currentStamp = Stamp(profilePath);
            if (currentStamp.Length != 0 && currentStamp == snapshotStamp && snapshotOwner == token) return CachedSnapshot(token);
            // A prefix mismatch, a null session or account, or another token empties the cache and
            // returns a blank snapshot. IO or access errors return the cached snapshot for this
            // token. Any other failure, such as decryption or bad JSON, returns a blank snapshot.
            var plain=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(profilePath),Entropy,DataProtectionScope.CurrentUser)); if(!plain.StartsWith(SnapshotPrefix,StringComparison.Ordinal)){ForgetSnapshot();return new SessionSnapshot();} var snapshot=new JavaScriptSerializer().Deserialize<SessionSnapshot>(plain.Substring(SnapshotPrefix.Length))!; if(snapshot?.Session is null || snapshot.Session.Account is null || snapshot.Session.Token!=token){ForgetSnapshot();return new SessionSnapshot();} snapshotOwner=token;snapshotJson=plain.Substring(SnapshotPrefix.Length);snapshotStamp=currentStamp;return snapshot; }catch (IOException) { return CachedSnapshot(token); } catch (UnauthorizedAccessException) { return CachedSnapshot(token); } catch { ForgetSnapshot();return new SessionSnapshot(); }
    }

    internal Dictionary<string, object> ReadOnlineSession(string token) { lock(gate){var snapshot=ReadSnapshot(); return snapshot.Session.Token==token ? snapshot.OnlineSession : new Dictionary<string,object>();}}
    internal bool SaveOnlineSession(string token, Dictionary<string,object> credentials) {
        // Four conditions must hold: the snapshot token matches, Load still matches, credentials
        // contain "accountId", and its string form equals Account.Id. For example, an accountId of
        // 42 becomes "42".
        lock(gate){ var snapshot=ReadSnapshot(); if(snapshot.Session.Token!=token || Load()!=token || !credentials.TryGetValue("accountId", out var accountId) || Convert.ToString(accountId)!=snapshot.Session.Account?.Id) return false; snapshot.OnlineSession=credentials; WriteSnapshot(snapshot); return true; }
    }
    public SessionBrokerResponse? ReadProductAccess(string token, string key) { lock(gate){var s=ReadSnapshot(); return s.Session.Token==token&&s.ProductAccess is not null&&s.ProductAccess.TryGetValue(key,out var r)?r:null; } }
    /// <summary>
    /// A null response removes the key. Removal, or access that is not the same or extended, counts
    /// as a change. The snapshot is always written, but LocalAccessRevision.Change runs only on a
    /// change.
    /// </summary>
    public void SaveProductAccess(string token, string key, SessionBrokerResponse? response) { lock(gate){ var s=ReadSnapshot(); if(s.Session.Token!=token||string.IsNullOrWhiteSpace(token))return; if(s.ProductAccess is null)s.ProductAccess=new Dictionary<string,SessionBrokerResponse>(); s.ProductAccess.TryGetValue(key,out var previous); bool changed=response is null || !SameOrExtendedAccess(previous,response); if(response is null)s.ProductAccess.Remove(key); else s.ProductAccess[key]=response; WriteSnapshot(s); if(changed) LocalAccessRevision.Change(Path.GetDirectoryName(sessionPath)); } }
    private static bool SameOrExtendedAccess(SessionBrokerResponse? previous, SessionBrokerResponse current)
    {
        static System.Collections.Generic.Dictionary<string, object?> Claims(SessionBrokerResponse response) {
            // The claims are the second dot-separated segment of Payload["localAccess"]["ticket"].
            // It is turned from base64url into base64 and padded to a multiple of four: a length
            // of 10 becomes (10+3)/4*4 = 12, adding two '='.
            var text=Convert.ToString(((Dictionary<string,object>)response.Payload["localAccess"])["ticket"])!;
            var part=text.Split('.')[1].Replace('-','+').Replace('_','/'); part=part.PadRight((part.Length+3)/4*4,'=');
            return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object?>>(Encoding.UTF8.GetString(Convert.FromBase64String(part)))!;
        }
        // Without an earlier entry, only a "localAccessStatus" of "ready" counts as unchanged.
        if(previous is null)return current.Payload.TryGetValue("localAccessStatus",out var status) && Equals(status,"ready");
        try {
            var old=Claims(previous); var next=Claims(current);
            // A renewed ticket must preserve the subject and physical identity
            // and extend every contract already advertised. Extra newly earned
            // service modules remain allowed.
            foreach(var key in new[]{"sub","sessionId","deviceId","productKey","clientVersion","capabilities"})
                if(new JavaScriptSerializer().Serialize(old[key])!=new JavaScriptSerializer().Serialize(next[key])) return false;
            // The expiry may stay the same or grow, but never shrink.
            if(Convert.ToInt64(next["exp"])<Convert.ToInt64(old["exp"]))return false;
            // Every module in the old map must appear in the new map with an expiry at least as
            // late. For example, old {a:100} and new {a:120,b:50} passes, but new {a:90} fails.
            if(old.TryGetValue("moduleExpiresAt",out var previousModules)&&previousModules is Dictionary<string,object> previousMap){
                foreach(var item in previousMap) {
                    if(next.TryGetValue("moduleExpiresAt",out var nextModules)&&nextModules is Dictionary<string,object> nextMap &&nextMap.TryGetValue(item.Key,out var expiry)&&Convert.ToInt64(expiry)>=Convert.ToInt64(item.Value))continue;
                    return false;
                }
            }
            return true;
        } catch { return false; }
    }

    // Clear only when this exact token is the currently deciphered file,
    // otherwise a concurrently saved replacement session must not be touched.
    public bool ClearIfCurrent(string token) { lock (gate) { if (Load() != token) return false; Clear(); return true; } }

    public void Clear()
    {
        lock (gate) {
            // Errors from Change are swallowed, so the deletes below still run.
            try { LocalAccessRevision.Change(Path.GetDirectoryName(sessionPath)); } catch(IOException) { } catch(UnauthorizedAccessException) { }
            lastReadableToken = "";
            tokenStamp = "";
            ForgetSnapshot();
            // If a delete fails, the file remains. Because tokenStamp is blank, the next Load
            // decrypts it again.
            try { if (File.Exists(sessionPath)) File.Delete(sessionPath); } catch { }
            try { if (File.Exists(profilePath)) File.Delete(profilePath); } catch { }
            try { LocalAccessRevision.Change(Path.GetDirectoryName(sessionPath)); } catch(IOException) { } catch(UnauthorizedAccessException) { }
        }
    }
}
