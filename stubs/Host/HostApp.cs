// Stand-in for the Android host (the app's Android head): it starts the app as MainActivity would and
// then plays the device, one command at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using draroTec.Services;
using draroTec.Stubs;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.UI.Forms;
using Plugin.Geolocator;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using GpsFix = Plugin.Geolocator.Abstractions.Position;

namespace draroTec.Host
{
    /// <summary>
    /// The app as the host started it: its UI thread, the App, the in-process servers, and Run, which
    /// runs one command on the UI thread and returns what was printed since the last Run. Forms and
    /// the device stand-ins are process-wide, so a process starts the host once.
    /// </summary>
    public sealed partial class HostApp : IDisposable
    {
        static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(10);
        static HostApp _current;
        readonly StringBuilder _output = new StringBuilder();
        readonly TextWriter _echo;
        GpsFix _lastFix;

        HostApp(TextWriter echo) => _echo = echo;

        public UiThread Ui { get; } = new UiThread();

        public App App { get; private set; }

        public Servers Servers { get; private set; }

        /// <summary>
        /// Starts the app with its data folder under dataFolder; echo, when given, gets every
        /// printed line as it happens.
        /// </summary>
        public static HostApp Start(string dataFolder, TextWriter echo = null)
        {
            // Threads for the app's background work at once: a pool growing a thread at a time (on a
            // machine of few cores) leaves that work queued while the screen looks settled.
            ThreadPool.SetMinThreads(32, 32);
            DeviceHost.DataDirectory = Path.Combine(Path.GetFullPath(dataFolder), "data");
            var host = _current = new HostApp(echo);
            DeviceHost.Requested += Print;
            FormsPlatform.Init(host.Ui, DeviceHost.DataDirectory, true);
            MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, alert) => host.Open(alert,
                $"alert: {alert.Title}: {alert.Message}", new[] { alert.Accept, alert.Cancel }, b => alert.SetResult(b != null && b == alert.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, sheet) => host.Open(sheet,
                $"action sheet: {sheet.Title}", sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel), sheet.SetResult));
            MessagingCenter.Subscribe<Page, PromptArguments>(host, Page.PromptSignalName, (page, prompt) => host.Open(prompt,
                $"prompt: {prompt.Title}: {prompt.Message} \"{prompt.InitialValue}\"", new[] { prompt.Accept, prompt.Cancel },
                b => prompt.SetResult(b != null && b == prompt.Accept ? prompt.InitialValue : null)));
            host.Servers = Servers.Start();
            ServerSetting.Address = host.Servers.Address;
            host.App = host.Ui.Invoke(() => new App());
            Application.Current = host.App;
            host.Ui.Invoke(() => host.App.SendStart());
            host.Settle();
            return host;
        }

        /// <summary>
        /// Runs one command line on the UI thread, lets the app's awaits settle and returns the text
        /// printed since the last Run.
        /// </summary>
        public string Run(string command)
        {
            try
            {
                Ui.Invoke(() => Do(command.Trim()));
            }
            catch (Exception e)
            {
                Print("error: " + e.Message);
            }

            Settle();
            lock (_output)
            {
                var text = _output.ToString();
                _output.Clear();
                return text;
            }
        }

        public void Dispose() => Servers.Dispose();

        /// <summary>A line for the user: a command's answer, a toast, a share, a launch, an e-mail.</summary>
        internal static void Print(string line)
        {
            lock (_current._output)
            {
                _current._output.AppendLine(line);
                _current._echo?.WriteLine(line);
            }
        }

        async Task Do(string line)
        {
            var (verb, rest) = First(line);
            var last = rest.LastIndexOf(' ');
            var (head, tail) = last < 0 ? (rest, "") : (Unquote(rest[..last]), rest[(last + 1)..]);
            var numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN).ToArray();
            switch (verb)
            {
                case "": break;
                case "show": Show(); break;
                case "tap": Tap(Unquote(rest)); break;
                case "type": TypeText(Unquote(First(rest).Item1), First(rest).Item2); break;
                case "toggle": Toggle(Unquote(rest)); break;
                case "pick": Pick(head, int.Parse(tail)); break;
                case "select": Select(head, int.Parse(tail)); break;
                case "back": Back(); break;
                case "menu": Menu(); break;
                case "map": MapOnTop()?.Tap(new Position(numbers[1], numbers[0]), numbers.Length > 2 ? (int)numbers[2] : 1); break;
                case "drag": Drag(numbers); break;
                case "gps": Gps(numbers[0], numbers[1]); break;
                case "heading": Heading(numbers[0]); break;
                case "file": DeviceHost.NextPick = Path.GetFullPath(Unquote(rest)); break;
                case "online": DeviceHost.Online = rest == "on"; break;
                case "sleep": App.SendSleep(); break;
                case "resume": App.SendResume(); break;
                case "link": App.SendOnAppLinkRequestReceived(new Uri(rest)); break;
                case "picture": await Picture(Path.GetFullPath(Unquote(rest))); break;
                default:
                    Print("commands: show, tap NAME|TEXT, type NAME TEXT, toggle NAME, pick NAME INDEX, select LIST INDEX, back, menu, " +
                          "map LON LAT [2], drag LON1 LAT1 LON2 LAT2, gps LAT LON, heading DEG, file PATH, online on|off, sleep, resume, " +
                          "link URI, picture FILE.png, quit");
                    break;
            }
        }

        void Menu()
        {
            if (Chain().OfType<FlyoutPage>().FirstOrDefault() is FlyoutPage flyout)
                flyout.IsPresented = !flyout.IsPresented;
            else
                Print("no menu on screen");
        }

        /// <summary>The map on screen drawn, under whatever is over it.</summary>
        async Task Picture(string path)
        {
            var map = _shown.SelectMany(p => Children(p).SelectMany(Visible)).OfType<MapControl>().FirstOrDefault();
            if (map == null)
            {
                Print("no map on screen");
                return;
            }

            using (var file = System.IO.File.Create(path))
                await map.RenderToPngAsync(file);
            Print("picture: " + path);
        }

        /// <summary>
        /// A GPS fix: the device's location and a fix to the geolocator, at least a second after the
        /// last one (a receiver's rate), with the speed from the last fix.
        /// </summary>
        void Gps(double latitude, double longitude)
        {
            var time = DateTimeOffset.UtcNow;
            double speed = 0;
            if (_lastFix != null)
            {
                if (time < _lastFix.Timestamp.AddSeconds(1))
                    time = _lastFix.Timestamp.AddSeconds(1);
                var metres = 1000 * Location.CalculateDistance(new Location(_lastFix.Latitude, _lastFix.Longitude),
                    new Location(latitude, longitude), DistanceUnits.Kilometers);
                speed = metres / (time - _lastFix.Timestamp).TotalSeconds;
            }

            DeviceHost.SetLocation(latitude, longitude);
            _lastFix = new GpsFix(latitude, longitude) { Speed = speed, Timestamp = time };
            CrossGeolocator.Current.ReportPosition(_lastFix);
        }

        /// <summary>
        /// The device, lying flat, turned to a heading in degrees: the compass reads it, and the
        /// orientation sensor gives the same turn about the up axis (counter-clockwise positive).
        /// </summary>
        static void Heading(double degrees)
        {
            DeviceHost.ReportHeading(degrees);
            DeviceHost.ReportOrientation(System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, (float)(-degrees * Math.PI / 180)));
        }

        MapControl MapOnTop()
        {
            var map = TopLayer().OfType<MapControl>().FirstOrDefault();
            if (map == null)
                Print("no map on screen");
            return map;
        }

        /// <summary>A one-finger drag on the map between two longitude/latitude points.</summary>
        void Drag(double[] numbers)
        {
            var map = MapOnTop();
            if (map == null)
                return;
            MPoint Screen(double longitude, double latitude)
            {
                var point = map.Map.Navigator.Viewport.WorldToScreen(new Position(latitude, longitude).ToMapsui());
                return new MPoint(point.X, point.Y);
            }

            map.Drag(Screen(numbers[0], numbers[1]), Screen(numbers[2], numbers[3]));
        }

        /// <summary>
        /// Shows the screen on the UI thread until a round passes in which nothing else ran there,
        /// no background work (the app's database writes) waits on the thread pool and no animation
        /// runs, for at most SettleTime.
        /// </summary>
        void Settle()
        {
            var watch = Stopwatch.StartNew();
            long last = -2;
            while (watch.Elapsed < SettleTime)
            {
                var done = new ManualResetEventSlim();
                Ui.BeginInvoke(() =>
                {
                    try { Render(); }
                    finally { done.Set(); }
                });
                if (!done.Wait(SettleTime))
                {
                    Print("(the app is busy)");
                    return;
                }

                var executed = Ui.Executed;
                if (executed == last + 1 && ThreadPool.PendingWorkItemCount == 0 && !FormsPlatform.Animating)
                    return;
                last = executed;
                Thread.Sleep(100);
            }
        }

        static (string, string) First(string line)
        {
            var end = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            return end <= 0 ? (line, "") : (line[..end], line[end..].Trim());
        }

        static string Unquote(string text) => text.Trim().Trim('"');
    }
}
