/*
 * Loads the Newtonsoft.Json assembly from an embedded resource once per process, after checking
 * its SHA-256 against Digest and its full name against Identity. An AssemblyResolve handler then
 * returns that loaded assembly for any request naming exactly that identity. The lock and the
 * loaded field make repeat calls return at once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace DalvoLor
{
    internal static class EmbeddedJsonDependency
    {
        const string Identity = "Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed";
        const string Digest = "e1e27af7b07eeedf5ce71a9255f0422816a6fc5849a483c6714e1b472044fa9d";
        static readonly object Gate = new object();
        static Assembly loaded;

        internal static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (loaded != null) return;
                using (var source = typeof(EmbeddedJsonDependency).Assembly.GetManifestResourceStream("DalvoLor.Dependencies.Newtonsoft.Json.dll")
                    ?? throw new InvalidDataException("维护策略解析依赖缺失。"))
                using (var memory = new MemoryStream())
                {
                    source.CopyTo(memory); var bytes = memory.ToArray();
                    // The hash is formatted as lowercase hex without dashes so it can be compared
                    // with Digest as a string.
                    using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != Digest) throw new InvalidDataException("维护策略解析依赖校验失败。");
                    var assembly = Assembly.Load(bytes); if (assembly.FullName != Identity) throw new InvalidDataException("维护策略解析依赖身份无效。");
                    // The name must match exactly; any other name or version gets null from this
                    // handler.
                    AppDomain.CurrentDomain.AssemblyResolve += delegate(object _, ResolveEventArgs request) { return request.Name == Identity ? assembly : null; };
                    loaded = assembly;
                }
            }
        }
    }
}
