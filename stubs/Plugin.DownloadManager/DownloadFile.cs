// Stand-in for Plugin.DownloadManager: the download file, which tells of its status and progress
// through PropertyChanged.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Plugin.DownloadManager.Abstractions;

namespace Plugin.DownloadManager
{
    internal class DownloadFile : IDownloadFile
    {
        private DownloadFileStatus _status;
        private float _totalBytesWritten;
        private float _totalBytesExpected;

        public DownloadFile(string url) => Url = url;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Url { get; }

        public string DestinationPathName { get; set; }

        public CancellationTokenSource Cancellation { get; } = new CancellationTokenSource();

        public DownloadFileStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public float TotalBytesWritten
        {
            get => _totalBytesWritten;
            set => Set(ref _totalBytesWritten, value);
        }

        public float TotalBytesExpected
        {
            get => _totalBytesExpected;
            set => Set(ref _totalBytesExpected, value);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Plugin.DownloadManager.Abstractions
{
    public interface IDownloadFile : INotifyPropertyChanged
    {
        string Url { get; }
        string DestinationPathName { get; }
        DownloadFileStatus Status { get; }
        float TotalBytesWritten { get; }
        float TotalBytesExpected { get; }
    }

    /// <summary>
    /// The plugin also has PENDING and PAUSED; here a file goes from INITIALIZED straight to
    /// RUNNING.
    /// </summary>
    public enum DownloadFileStatus
    {
        INITIALIZED,
        RUNNING,
        COMPLETED,
        CANCELED,
        FAILED
    }
}
