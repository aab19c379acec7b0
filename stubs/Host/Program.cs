// Stand-in for the Android host's entry: starts the app and reads the device's commands from standard input.
using System;
using System.IO;

namespace draroTec.Host
{
    static class Program
    {
        /// <summary>dotnet run --project stubs/Host [dataFolder]: the app's data go under dataFolder, by default a new folder here.</summary>
        static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "draroTec-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Console.WriteLine("data folder: " + Path.GetFullPath(folder));
            using var host = HostApp.Start(folder, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                host.Run(line);
        }
    }
}
