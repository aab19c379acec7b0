// Stand-in for Xamarin.Forms.Platform.Android: the platform services, device info, ticker and
// system resources that Forms needs before an Application or a page can be created.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace draroTec.Host
{
    public class FormsPlatform : IPlatformServices
    {
        static readonly HttpClient Http = new HttpClient();
        readonly UiThread _ui;
        readonly string _storeFolder;
        static bool _hosted;

        FormsPlatform(UiThread ui, string dataFolder)
        {
            _ui = ui;
            _storeFolder = Path.Combine(dataFolder, "isolated");
        }

        /// <summary>Sets up Forms as the Android platform would, with the UI thread given.</summary>
        public static void Init(UiThread ui, string dataFolder, bool host = false)
        {
            // Once the host has started the app, later calls (tests of single classes in the same
            // process) leave the app's platform as it is.
            if (_hosted)
                return;
            _hosted = host;
            Device.PlatformServices = new FormsPlatform(ui, dataFolder);
            Device.SetIdiom(TargetIdiom.Phone);
            Device.Info = new PhoneInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }

        /// <summary>True while an animation runs (the ticker is on); the host waits for it to end.</summary>
        internal static bool Animating { get; private set; }

        public bool IsInvokeRequired => !_ui.IsCurrent;

        /// <summary>
        /// Always the light theme in this stub, whereas the Android platform follows the device's
        /// dark or light mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _ui.BeginInvoke(action);

        public Ticker CreateTicker() => new UiTicker(_ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(cancellationToken) : null;
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore(_storeFolder);

        /// <summary>
        /// The address is only written to the console here, while on Android the platform opens it
        /// in another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("open: " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _ui.BeginInvoke(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// No native renderer measures views here: text is measured at about half the font size a
        /// character, other views take the space they are offered, up to a thumb's size.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? string.Empty;
            var width = Math.Min(widthConstraint, Math.Max(48, text.Length * 8));
            var height = Math.Min(heightConstraint, 40);
            return new SizeRequest(new Size(width, height));
        }

        class PhoneInfo : DeviceInfo
        {
            /// <summary>
            /// A fixed 1080 by 1920 pixel phone at scale 3 (360 by 640 units), whereas Android
            /// reads the real display's metrics.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary in this stub, so Device.Styles such as the body and title styles
            /// find nothing, unlike Android, which fills them.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class UiTicker : Ticker
        {
            readonly UiThread _ui;
            Timer _timer;

            public UiTicker(UiThread ui) => _ui = ui;

            protected override void EnableTimer()
            {
                Animating = true;
                // Ticks every 16 ms from a timer (about 60 a second), whereas Android drives Forms
                // animations from the display's frames.
                _timer = new Timer(_ => _ui.BeginInvoke(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                Animating = false;
                _timer?.Dispose();
            }
        }

        class FolderStore : IIsolatedStorageFile
        {
            readonly string _root;

            public FolderStore(string root) => _root = root;

            string Full(string path) => Path.Combine(_root, path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) =>
                Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
                OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }
}
