// Stand-in for Xamarin.Essentials: FileSystem folders under the host's data folder, and FilePicker,
// which returns the file the host set in DeviceHost.NextPick.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(DeviceHost.DataDirectory, "files")).FullName;
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(DeviceHost.DataDirectory, "cache")).FullName;
    }

    public static class FilePicker
    {
        /// <summary>
        /// The host chooses the file, so the options' file types are not applied.
        /// </summary>
        public static Task<FileResult> PickAsync(PickOptions options = null)
        {
            string path = DeviceHost.NextPick;
            DeviceHost.NextPick = null;
            return Task.FromResult(path == null ? null : new FileResult(path));
        }
    }

    public class PickOptions
    {
        public static PickOptions Images => new PickOptions();

        public FilePickerFileType FileTypes { get; set; }
    }

    public class FilePickerFileType
    {
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
        }
    }

    public class FileResult
    {
        private readonly string _fullPath;

        public FileResult(string fullPath) => _fullPath = fullPath;

        public string FileName => Path.GetFileName(_fullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(_fullPath));
    }
}
