using System.Threading;
using draroTec.Host;
using draroTec.Interfaces;
using draroTec.Resources.Localization;
using draroTec.Services;
using Xamarin.Forms;
using Xunit;

namespace draroTec.Tests
{
    /// <summary>
    /// Jobs in the "App" collection share one running app and run one after another, so each starts
    /// by getting back to the map page.
    /// </summary>
    [Collection("App")]
    public class HelpJobTests
    {
        private readonly HostApp _host;

        public HelpJobTests(AppFixture app) => _host = app.Host;

        [Fact]
        public void Help_OpensItsPagesLinksPopupsAndTheProblemReport()
        {
            // Texts are read once, on the UI thread. The subject carries the installed version, as
            // the problem report's e-mail does.
            var (help, about, messages, report, privacy, instructions, battery, openSettings, yes, privacyUrl, subject, log) = _host.Ui.Invoke(() =>
                (AppResources.Help, AppResources.About, AppResources.Messages, AppResources.ReportProblem, AppResources.PrivacyPolicy,
                    AppResources.Instructions, AppResources.BatterySaving, AppResources.OpenSettings, AppResources.Yes,
                    AppResources.PrivacyPolicyUrl, $"{AppResources.EmailSubject} ({DependencyService.Get<IAppVersion>().GetInstalledVersion()})",
                    DependencyService.Get<ILogManager>().GetPathToLog()));
            // At most five steps back; each one closes a page or popup left over the map.
            for (var i = 0; i < 5 && !_host.Run("show").Contains("> MapPage]"); i++)
                _host.Run("back");
            // The server's messages come a few seconds after the start.
            for (var i = 0; i < 100 && _host.Ui.Invoke(() => App.Locator.Map.Messages.Count) == 0; i++)
                Thread.Sleep(100);
            _host.Ui.Invoke(() => DependencyService.Get<ILogManager>().GetLog().Info("help test"));

            _host.Run("menu");
            _host.Run("tap " + help);
            _host.Run("tap " + about);
            Assert.Contains("AboutPage]", _host.Run("show"));
            _host.Run("back");
            _host.Run("tap " + messages);
            Assert.Contains("open: https://www.forest-data.example/instrukcja", _host.Run("tap na stronie"));
            _host.Run("back");

            // The problem report first asks for confirmation with a Yes button.
            Assert.Contains($"[{yes}]", _host.Run("tap " + report));
            Assert.Contains($"e-mail to support@forestmaps.example: {subject} + {log}", _host.Run("tap " + yes));
            Assert.Contains("open: " + privacyUrl, _host.Run("tap " + privacy));

            _host.Run("tap " + instructions);
            _host.Run("tap " + battery);
            Assert.Contains("app settings opened", _host.Run("tap " + openSettings));
            _host.Run("back");
            // Two steps back: one from the battery page and one from the help page.
            _host.Run("back");
            Assert.Contains("> MapPage]", _host.Run("show"));
        }
    }
}
