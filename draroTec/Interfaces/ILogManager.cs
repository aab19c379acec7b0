using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace draroTec
{
    /// <summary>
    /// Hands out loggers that write to the app's log file.
    /// </summary>
    public interface ILogManager
    {
        /// <summary>
        /// The path only names the source in each line; callers may pass a source file path.
        /// </summary>
        ILogger GetLog([CallerFilePath] string path = "");

        /// <summary>
        /// The log file, attached to the problem report when it exists.
        /// </summary>
        string GetPathToLog();
    }

    /// <summary>
    /// Called from catch blocks and event handlers, so no member throws; e may be null.
    /// </summary>
    public interface ILogger
    {
        Task Error(Exception e, string message = null);
        Task Info(string message);
    }
}
