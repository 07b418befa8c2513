// Stand-in for the maker's Bis.Core assembly (logging, tracing, service installer): written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Bis.Core
{
    /// <summary>Writes one line a call to standard output: its level and its text.</summary>
    public abstract class StandardOutputWriter
    {
        protected static void Write(string level, string format, object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (Console.Out)
            {
                Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
            }
        }
    }

    public class BisLogger : StandardOutputWriter
    {
        public static BisLogger Instance { get; } = new BisLogger();

        public void WriteNormal(string format, params object[] args) { Write("NORMAL", format, args); }
        public void WriteError(string format, params object[] args) { Write("ERROR", format, args); }
        public void WriteWarning(string format, params object[] args) { Write("WARNING", format, args); }
        public void WriteDebug(string format, params object[] args) { Write("DEBUG", format, args); }
    }

    public class AlarmMessagesTracer : StandardOutputWriter
    {
        public static AlarmMessagesTracer Instance { get; } = new AlarmMessagesTracer();

        public static string AddArg(string args, string name, object value)
        {
            return (args == null ? string.Empty : args + ", ") + name + ": " + value;
        }

        public void WriteRemoteAMProcessing(string computer, string target, string session, string source, string action, string args)
        {
            Write("AM PROCESSING", "{0} | {1}| {2} | {3}", new object[] { computer ?? target, source, action, args });
        }

        public void WriteRemoteAMCallback(string computer, string target, string session, string source, string action, string args)
        {
            Write("AM CALLBACK", "{0} | {1}| {2} | {3}", new object[] { computer ?? target, source, action, args });
        }
    }

    public enum RecoverAction
    {
        RestartService
    }

    public class FailureAction
    {
        public FailureAction(RecoverAction type, int delay)
        {
            Type = type;
            Delay = delay;
        }

        public RecoverAction Type { get; private set; }
        public int Delay { get; private set; }
    }

    /// <summary>A ServiceInstaller that holds the failure actions of the service.</summary>
    public class WinServiceInstallerEx : ServiceInstaller
    {
        public int FailCountResetTime { get; set; }
        public List<FailureAction> FailureActions { get; } = new List<FailureAction>();
    }
}
