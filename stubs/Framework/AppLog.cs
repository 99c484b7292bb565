// Stand-in for the maker's framework logger: IAppLog written to a log file and to the trace.
using System;
using System.Diagnostics;
using System.IO;
using QuaveVio.Framework.Contracts;

namespace QuaveVio.Framework.Logging
{
    public class AppLog : IAppLog
    {
        private static readonly object fileLock = new object();

        public AppLog() : this("DeviceManagement.log") { }

        public AppLog(string fileName)
        {
            FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public string FilePath { get; private set; }

        public void LogInformation(string format, params object[] args)
        {
            Log(Format(format, args), TraceEventType.Information, null);
        }

        public void LogWarning(string format, params object[] args)
        {
            Log(Format(format, args), TraceEventType.Warning, null);
        }

        public void LogError(string message)
        {
            Log(message, TraceEventType.Error, null);
        }

        public void LogError(Exception exception)
        {
            Log(exception.ToString(), TraceEventType.Error, null);
        }

        public void Log(string message, TraceEventType eventType, string[] categories)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}: {3}", DateTime.Now, eventType,
                categories != null && categories.Length > 0 ? " [" + string.Join(",", categories) + "]" : "", message);
            lock (fileLock)
                File.AppendAllText(FilePath, line + Environment.NewLine);
            Trace.WriteLine(line);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
