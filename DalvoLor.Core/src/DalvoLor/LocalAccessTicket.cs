/*
 * Checks signed RS256 JWT access tickets against a built-in or caller-supplied RSA public key and
 * key id, and returns the ticket's usable expiry, or 0 if any check fails. Verify does the
 * signature check and then checks the claims against the given product, account, device and time.
 * VerifyClockProof and VerifyPrintUnlimited both call Verify and add their own claim checks.
 * Claims whose signature has been checked are kept in a shared cache of at most 64 entries,
 * guarded by one lock, so a repeated ticket skips the RSA work.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvoLor
{
    public static class LocalAccessTicket
    {
        public const string KeyId = "p013-product-ticket-rsa-2026-01";
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>uAK4mW3xZeHiBUrqd4lAhB4Uh6/55bqXREvNT0/A68PX2FYK4MV0u4tGcv1YZ75sPxhT8b1f7Y/QWcq74oy45W1TbCUG1EZ0i7v1/y9EjaOcLWSYqyB8ao21EarQyAHQXVdt8jX6iVfIkPmGBb804d6bNSui+TNGGCo2Yi7koVAq9VG3LFrWz5HfBLjq4PhGJztMdbEu1nYJ25bXEiFWEG96QRGjmcdMGZs6SUfwRHpJ1itn6A9UBibdT2t578cCnKiXomW+Tmv0GhqA3psJ/DOetv+sm+s/XtNMAcpZmgzHuneCSWiplmaIuUtnxWAHJa4+gE6vdna+yWOgj/kyckkPnMWvtuAOV/u9j+yPhvnvlrVbbKvmKbm2t975JyEcyJ/gy3ANkN9cTCaZ0O7spYRJwvvQmPNB9cu99SxhDFPbx79CvpAxjY8XS9hyJn7JIHObJxJMFWWe5n8beOCCSuTn3TtBnTSRgNOuxh7eSgESjh+Qmkpq4cgHicp+mGDB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private static readonly object verificationGate=new object();
        /// <summary>
        /// Maps a ticket, key id and public key to claims whose signature has already been checked;
        /// verificationOrder holds the same keys oldest first so the oldest entry is dropped first.
        /// </summary>
        private static readonly Dictionary<string,Dictionary<string,object>> verifiedClaims=new Dictionary<string,Dictionary<string,object>>();
        private static readonly Queue<string> verificationOrder=new Queue<string>();

        public static long Verify(string ticket,string product,string account,string device,string version,long now,string publicKey=null,string keyId=null)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(ticket)||ticket.Length>16384||string.IsNullOrWhiteSpace(account)||string.IsNullOrWhiteSpace(device)){return 0;}
                string[] parts=ticket.Split('.');if(parts.Length!=3){return 0;}
                bool cached;
                Dictionary<string,object> claims;
                // NUL separators keep different ticket and key pairs from producing the same key;
                // a ticket checked against one key is not reused for another key.
                string cacheKey=ticket+"\0"+(keyId??KeyId)+"\0"+(publicKey??PublicKeyXml);
                lock(verificationGate){cached=verifiedClaims.TryGetValue(cacheKey,out claims);}
                if(!cached)
                {
                    JavaScriptSerializer serializer=new JavaScriptSerializer();
                    Dictionary<string,object> header=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[0])));
                    // The header's kid must equal the expected key id before any RSA work is done.
                    if(Text(header,"alg")!="RS256"||Text(header,"typ")!="JWT"||Text(header,"kid")!=(keyId??KeyId)){return 0;}
                    using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(publicKey??PublicKeyXml);if(!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]),CryptoConfig.MapNameToOID("SHA256"),Decode(parts[2]))){return 0;}}
                    claims=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[1])));
                    // The key is checked again under the lock because another thread may have
                    // added it since the first lookup; before each add, the oldest entries are
                    // removed until fewer than 64 remain.
                    lock(verificationGate){if(!verifiedClaims.ContainsKey(cacheKey)){while(verifiedClaims.Count>=64){verifiedClaims.Remove(verificationOrder.Dequeue());}verifiedClaims.Add(cacheKey,claims);verificationOrder.Enqueue(cacheKey);}}
                }
                // A missing iat, exp or ticketVersion throws, and the catch turns that into 0.
                long iat=Convert.ToInt64(claims["iat"]);long exp=Convert.ToInt64(claims["exp"]);string clientVersion=claims.TryGetValue("clientVersion",out object versionObject)?versionObject as string:null;
                // Claim checks run on every call, cached or not, because they depend on the
                // caller's account, device and product.
                if(Text(claims,"type")!="local-access"||Text(claims,"aud")!="dalvolor-local"||Text(claims,"iss")!="dalvolor-p003"||Convert.ToInt32(claims["ticketVersion"])!=2||Text(claims,"sub")!=account||Text(claims,"deviceId")!=device||Text(claims,"productKey")!=product||clientVersion==null||string.IsNullOrWhiteSpace(clientVersion)||clientVersion.Length>32){return 0;}
                // iat may lie at most 30 seconds after now, which allows small clock differences.
                if(Text(claims,"sessionId").Length==0||Text(claims,"jti").Length==0||iat>now+30){return 0;}
                // There must be exactly one capability: "convert" for cdr-version-converter and
                // "local-use" for every other product.
                ArrayList capabilities=claims["capabilities"] as ArrayList;if(capabilities==null||capabilities.Count!=1||Convert.ToString(capabilities[0])!=(product=="cdr-version-converter"?"convert":"local-use")){return 0;}
                // A lifetime over 2592000 seconds (30 days) is refused.
                if(exp<=now||exp<=iat||exp-iat>2592000){return 0;}
                // For example, with iat 1000 and exp 100000, the usable expiry becomes 8200, two
                // hours after issue.
                if(product=="receive-assistant"){exp=Math.Min(exp,iat+7200);}
                // The shortened expiry can already be past, so it is compared with now again.
                if(exp<=now){return 0;}
                return exp;
            }
            catch{return 0;}
        }

        public static long VerifyClockProof(string ticket,string account,string device,string version,string nonce,string publicKey=null,string keyId=null)
        {
            try
            {
                // The nonce must be exactly 64 lowercase hex characters.
                if(string.IsNullOrEmpty(nonce)||nonce.Length!=64||!Regex.IsMatch(nonce,"\\A[a-f0-9]{64}\\z")){return 0;}
                string[] parts=ticket.Split('.');if(parts.Length!=3||ticket.Length>16384){return 0;}
                Dictionary<string,object> claims=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[1])));
                long serverTime=Convert.ToInt64(claims["serverTime"]);long iat=Convert.ToInt64(claims["iat"]);
                // The claims are read here before the signature check, so these values only count
                // once Verify below accepts the same ticket. serverTime must fall at most 300
                // seconds after iat and the nonce must match.
                if(serverTime<=0||iat<=0||iat>serverTime||serverTime-iat>300||Text(claims,"clockRecoveryNonce")!=nonce){return 0;}
                // serverTime is passed as now, so the result is serverTime only when the ticket,
                // checked as a receive-assistant ticket, is still valid at that time.
                return Verify(ticket,"receive-assistant",account,device,version,serverTime,publicKey,keyId)>serverTime?serverTime:0;
            }
            catch{return 0;}
        }
        public static bool VerifyPrintUnlimited(string ticket,string product,string account,string device,string version,long now,string publicKey=null,string keyId=null)
        {
            try
            {
                long exp=Verify(ticket,product,account,device,version,now,publicKey,keyId);if(exp==0)return false;if(product!="banner-print")return true;
                JavaScriptSerializer serializer=new JavaScriptSerializer();string[] parts=ticket.Split('.');
                Dictionary<string,object> claims=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(parts[1])));
                if(!claims.TryGetValue("moduleExpiresAt",out object value)){return false;}
                Dictionary<string,object> entitlement=value as Dictionary<string,object>;if(entitlement==null||entitlement.Count!=1||!entitlement.TryGetValue("printUnlimited",out object moduleExpiry)){return false;}
                // Because Verify only returns an expiry later than now, the result comes down to
                // whether printUnlimited is at or after that expiry.
                long exact=Convert.ToInt64(moduleExpiry);return exp<=exact&&(exact>exp||now<exp?true:exact<=now);
            }catch{return false;}
        }

        private static string Text(Dictionary<string,object> value,string name)
        {
            // A missing name gives "", so callers compare strings without null checks.
            object item;if(!value.TryGetValue(name,out item)){return "";}return Convert.ToString(item)??"";
        }
        private static byte[] Decode(string value)
        {
            // Turns base64url into standard base64 and pads it to a multiple of 4; for example, 6
            // characters become 8 by adding two "=".
            value=value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(value.PadRight((value.Length+3)/4*4,'='));
        }
    }
}
