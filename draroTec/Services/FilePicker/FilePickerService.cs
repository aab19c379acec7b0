/*
 * Each method opens the system file picker restricted to one kind of file (KML, ZIP or GPX) or to
 * all three at once, and hands back the file the user chose. Every call builds a new PickOptions
 * and awaits Xamarin.Essentials FilePicker.PickAsync, so no state is shared between calls and they
 * can be made in any order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace draroTec.Services.FilePicker
{
    /// <summary>
    /// Each picker filters by MIME type on Android and by UTType on iOS; other platforms get no
    /// filter entry. PickAsync returns null when the user cancels.
    /// </summary>
    public class FilePickerService : IFilePickerService
    {
        public async Task<FileResult> PickKmlFileAsync()
        {
            // Android gets a single KML MIME type, so the filter here is narrower than the GPX
            // one.
            var options = new PickOptions
            {
                FileTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        {
                            DevicePlatform.Android,
                            new[] { "application/vnd.google-earth.kml+xml" } // MIME types
                        },
                        {
                            DevicePlatform.iOS,
                            new[] { "pl.gov.sydavik.belmetec.kml" } // UTType values
                        }
                    })
            };

            // The class is named in full because, inside the draroTec.Services.FilePicker
            // namespace, a bare FilePicker resolves to that namespace rather than to the
            // Xamarin.Essentials class.
            return await Xamarin.Essentials.FilePicker.PickAsync(options);
        }

        public async Task<FileResult> PickZipFileAsync()
        {
            // ZIP has two Android MIME types because the same archive can be reported as
            // application/zip or as application/x-zip-compressed.
            var options = new PickOptions
            {
                FileTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        {
                            DevicePlatform.Android,
                            new[]{"application/zip", "application/x-zip-compressed"} // MIME types
                        },
                        {
                            DevicePlatform.iOS,
                            new[] { "com.pkware.zip-archive" } // UTType values
                        }
                    })
            };

            return await Xamarin.Essentials.FilePicker.PickAsync(options);
        }

        public async Task<FileResult> PickGpxFileAsync()
        {
            // The Android list also admits application/octet-stream and text/xml, so any generic
            // binary or XML file passes the filter and the chosen file is not guaranteed to be
            // GPX.
            var options = new PickOptions
            {
                FileTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        {
                            DevicePlatform.Android,
                            new[]{"application/octet-stream", "text/xml", "application/gpx+xml"} // MIME types
                        },
                        {
                            DevicePlatform.iOS,
                             new[] { "pl.gov.sydavik.belmetec.gpx" } // UTType values
                        }
                    })
            };

            return await Xamarin.Essentials.FilePicker.PickAsync(options);
        }

        public async Task<FileResult> PickKmlOrGpxOrZipFileAsync()
        {
            // The lists are the union of the three single pickers: six MIME types on Android and
            // three UTTypes on iOS. Changing one of those pickers leaves this list unchanged
            // unless it is edited too.
            var options = new PickOptions
            {
                FileTypes = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        {
                            DevicePlatform.Android,
                            new[]{"application/vnd.google-earth.kml+xml", "application/octet-stream", "text/xml", "application/gpx+xml", "application/zip", "application/x-zip-compressed"} // MIME types
                        },
                        {
                            DevicePlatform.iOS,
                            new[] { "pl.gov.sydavik.belmetec.kml", "pl.gov.sydavik.belmetec.gpx", "com.pkware.zip-archive" } // UTType values
                        }
                    })
            };

            return await Xamarin.Essentials.FilePicker.PickAsync(options);
        }
    }
}
