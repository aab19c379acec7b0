using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(draroTec.Services.Logging.LogManager))]
namespace draroTec.Services.Logging
{
    /// <summary>
    /// One log file under the app data folder; every line starts with App.GetDeviceInfoForLog().
    /// Writing never throws: a line that cannot be written is lost.
    /// </summary>
    public class LogManager : ILogManager
    {
        private static readonly object FileLock = new object();

        public ILogger GetLog(string path = "") =>
            new FileLogger(this, Path.GetFileNameWithoutExtension((path ?? "").Replace('\\', '/')));

        public string GetPathToLog() => Path.Combine(FileSystem.AppDataDirectory, "draroTec.log");

        internal void Write(string source, string level, string text)
        {
            try
            {
                string prefix;
                try { prefix = App.GetDeviceInfoForLog(); }
                catch { prefix = ""; }
                var line = $"{prefix}{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {source}: {text}{Environment.NewLine}";
                lock (FileLock) File.AppendAllText(GetPathToLog(), line);
            }
            catch
            {
                // The logger is called from catch blocks; it must not add a fault of its own.
            }
        }

        private class FileLogger : ILogger
        {
            private readonly LogManager _manager;
            private readonly string _source;

            public FileLogger(LogManager manager, string source)
            {
                _manager = manager;
                _source = source;
            }

            public Task Error(Exception e, string message = null)
            {
                _manager.Write(_source, "ERROR", $"{message} {e}".Trim());
                return Task.CompletedTask;
            }

            public Task Info(string message)
            {
                _manager.Write(_source, "INFO", message);
                return Task.CompletedTask;
            }
        }
    }
}
