using System;
using System.Net.Http;

namespace draroTec.Services
{
    /// <summary>
    /// The one setting that points every host the code names at another address. Null keeps the
    /// hosts as written; with Address "http://127.0.0.1:5123", https://some.host/a//b?q becomes
    /// http://127.0.0.1:5123/some.host/a/b?q, the original host kept as the first path segment so
    /// one server can tell the hosts apart. The URLs in the code stay as written.
    /// </summary>
    public static class ServerSetting
    {
        public static string Address { get; set; }

        public static Uri Redirect(Uri uri)
        {
            if (string.IsNullOrEmpty(Address) || uri == null || !uri.IsAbsoluteUri) return uri;
            return new Uri(Address.TrimEnd('/') + "/" + uri.Host + uri.AbsolutePath.Replace("//", "/") + uri.Query);
        }

        public static string Redirect(string url) =>
            string.IsNullOrEmpty(Address) || url == null ? url : Redirect(new Uri(url)).AbsoluteUri;

        /// <summary>
        /// The request hook of BruTile's HttpTileSource.
        /// </summary>
        public static void Redirect(HttpRequestMessage message) => message.RequestUri = Redirect(message.RequestUri);
    }
}
