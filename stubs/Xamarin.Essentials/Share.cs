// Stand-in for Xamarin.Essentials: Share, Launcher, Email and Clipboard. There is no other app to
// hand to, so each call is told to the host through DeviceHost.Requested.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            DeviceHost.Record($"share text: {request.Title} {request.Uri}");
            return Task.CompletedTask;
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            DeviceHost.Record($"share file: {request.Title} {request.File.FullPath}");
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Uri { get; set; }
        public string Title { get; set; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            DeviceHost.Record($"open: {uri}");
            return Task.CompletedTask;
        }
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            DeviceHost.Record($"e-mail to {string.Join(", ", message.To)}: {message.Subject}" +
                              string.Concat(message.Attachments.Select(a => " + " + a.FullPath)));
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public static class Clipboard
    {
        private static string _text;

        public static Task SetTextAsync(string text)
        {
            _text = text;
            DeviceHost.Record($"clipboard: {text}");
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(_text);
    }
}
