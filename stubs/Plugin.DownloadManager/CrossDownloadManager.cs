// Stand-in for Plugin.DownloadManager: downloads over HttpClient into PathNameForDownloadedFile(file),
// with progress from Content-Length.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Plugin.DownloadManager.Abstractions;

namespace Plugin.DownloadManager
{
    public static class CrossDownloadManager
    {
        public static DownloadManagerImplementation Current { get; } = new DownloadManagerImplementation();
    }

    public class DownloadManagerImplementation
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }

        public IDownloadFile CreateDownloadFile(string url) => new DownloadFile(url);

        /// <summary>
        /// The download runs in this process over HttpClient, not through the platform's download
        /// service the plugin uses, so it ends with the app.
        /// </summary>
        public void Start(IDownloadFile file) => _ = Download((DownloadFile)file);

        /// <summary>
        /// Cancels the download; its status becomes CANCELED.
        /// </summary>
        public void Abort(IDownloadFile file) => ((DownloadFile)file).Cancellation.Cancel();

        private async Task Download(DownloadFile file)
        {
            CancellationToken token = file.Cancellation.Token;
            try
            {
                file.DestinationPathName = PathNameForDownloadedFile(file);
                file.Status = DownloadFileStatus.RUNNING;
                using (var response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    file.TotalBytesExpected = response.Content.Headers.ContentLength ?? 0;
                    Directory.CreateDirectory(Path.GetDirectoryName(file.DestinationPathName));
                    using (var source = await response.Content.ReadAsStreamAsync(token))
                    using (var target = File.Create(file.DestinationPathName))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, token)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), token);
                            file.TotalBytesWritten += read;
                        }
                    }
                }

                file.Status = DownloadFileStatus.COMPLETED;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                file.Status = DownloadFileStatus.CANCELED;
            }
            catch (Exception)
            {
                file.Status = DownloadFileStatus.FAILED;
            }
        }
    }
}
