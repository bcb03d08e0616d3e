/*
 * Declares, inside the main window's partial class, a private enumeration with three values: no
 * edge, the left edge or the right edge.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Web;

namespace DalvoLor
{
    public partial class MainWindow : System.Windows.Window
    {
        private enum DockEdge
        {
            None,
            Left,
            Right
        }

    }
}
