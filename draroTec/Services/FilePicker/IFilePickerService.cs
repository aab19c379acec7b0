using System.Threading.Tasks;
using Xamarin.Essentials;

namespace draroTec.Services.FilePicker
{
    /// <summary>
    /// Each pick returns null when the user cancels.
    /// </summary>
    public interface IFilePickerService
    {
        Task<FileResult> PickKmlFileAsync();
        Task<FileResult> PickZipFileAsync();
        Task<FileResult> PickGpxFileAsync();
        Task<FileResult> PickKmlOrGpxOrZipFileAsync();
    }
}
