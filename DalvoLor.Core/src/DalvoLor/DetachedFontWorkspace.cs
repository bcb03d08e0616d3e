/*
 * Works out which product host process is running from the entry assembly's name, and reads the
 * account window's --product and --action arguments. Outside the account window, or when an
 * argument is absent, these default to platform and switch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using IOFile = System.IO.File;
using IODirectory = System.IO.Directory;
using System.Management;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace DalvoLor
{
    /// <summary>Identifies the detached product host processes and reads their command-line arguments.</summary>
    public static class DetachedFontWorkspace
    {
        /// <summary>
        /// GetEntryAssembly can return null, and then every host check is false.
        /// </summary>
        public static bool IsHost { get { return Assembly.GetEntryAssembly()?.GetName().Name == "DalvoLor.FontWorkspace"; } }
        public static bool IsOrganizerHost { get { return Assembly.GetEntryAssembly()?.GetName().Name == "DalvoLor.OrganizerWorkspace"; } }
        public static bool IsAccountHost { get { return Assembly.GetEntryAssembly()?.GetName().Name == "DalvoLor.AccountWindow"; } }
        public static bool IsProductHost { get { return IsHost || IsOrganizerHost || IsAccountHost; } }
        public static string AccountProduct { get { return IsAccountHost ? ReadArgument("--product", "platform") : "platform"; } }
        public static string AccountAction { get { return IsAccountHost ? ReadArgument("--action", "switch") : "switch"; } }
        /// <summary>
        /// Looks for the flag anywhere in the arguments, including the executable name at index
        /// zero.
        /// </summary>
        public static bool ContinueProduct { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "--continue-product") >= 0; } }
        /// <summary>
        /// Uses the first occurrence of the option. If the option is missing or is the last
        /// argument, the fallback is returned. Otherwise the next argument goes through
        /// PlatformStateStore.SafeProductKey, and this applies to action values too.
        /// </summary>
        private static string ReadArgument(string option, string fallback) { string[] args = Environment.GetCommandLineArgs(); int index = Array.IndexOf(args, option); return index < 0 || index + 1 >= args.Length ? fallback : PlatformStateStore.SafeProductKey(args[index + 1]); }
    }
}
