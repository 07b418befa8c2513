// Stand-in for the maker's BisBase.Core assembly (tracing, URLs, culture, installation path): written from the callers in this repository.
using System;
using System.Globalization;
using System.IO;

namespace BisBase.Core
{
    /// <summary>Writes its trace lines to standard output.</summary>
    public class WcfTracer : Bis.Core.StandardOutputWriter
    {
        public static WcfTracer Instance { get; } = new WcfTracer();

        public string OutputRoot { get; set; }
        public string ActivationRegistryKey { get; set; }
        public string FileName { get; set; }
        public bool IsActivated { get { return true; } }

        public void Trace(string format, params object[] args) { Write("TRACE", format, args); }
        public void TraceWithComputer(string computer, string format, params object[] args) { Write("TRACE " + computer, format, args); }
        public void TraceInputWithComputer(string computer, string format, params object[] args) { Write("TRACE IN " + computer, format, args); }
        public void TraceOutputWithComputer(string computer, string format, params object[] args) { Write("TRACE OUT " + computer, format, args); }
    }

    public static class Declares
    {
        /// <summary>The base URL ending in '/', so that a method name can be appended.</summary>
        public static string GetFormattedUrl(this string url)
        {
            url = url.Trim();
            return url.EndsWith("/") ? url : url + "/";
        }
    }

    public static class BisCultureHelpers
    {
        public static CultureInfo GetUICulture()
        {
            return CultureInfo.CurrentUICulture;
        }
    }

    public static class RegistryHelper
    {
        /// <summary>The BIS folder, ending in a separator: the environment variable BIS_INSTALLATION_PATH, else the program's folder.</summary>
        public static string GetInstallationPathFromRegistry()
        {
            string path = Environment.GetEnvironmentVariable("BIS_INSTALLATION_PATH");
            if (string.IsNullOrEmpty(path))
                path = AppDomain.CurrentDomain.BaseDirectory;
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
