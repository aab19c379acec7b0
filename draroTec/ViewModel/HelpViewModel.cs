/*
 * Exposes each action on the help screen as a Command, and all of them are built once in the
 * constructor. Most navigation actions push a new page onto the Detail stack of the app's
 * FlyoutPage. InstructionsTapped instead uses the Navigation field, so the owner must assign that
 * field before the command runs. Information actions show popups through the Rg popup stack. Link
 * actions hand URLs to the system launcher. Failures go to the logger that is resolved through
 * DependencyService.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using draroTec.Resources.Localization;
using draroTec.Services;
using draroTec.Views;
using draroTec.Views.About;
using draroTec.Views.Popups;
using Rg.Plugins.Popup.Services;

namespace draroTec.ViewModel
{
    public class HelpViewModel : BaseViewModel
    {
        /// <summary>
        /// Both static services are resolved once, when the type is first used, so ILogManager and
        /// IBatteryInfo must already be registered with DependencyService by then.
        /// </summary>
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private static readonly IBatteryInfo BatteryService = DependencyService.Get<IBatteryInfo>();
        /// <summary>
        /// Only InstructionsTapped reads this field; nothing in this class assigns it.
        /// </summary>
        public INavigation Navigation;

        public Command AboutTapped { get; set; }
        public Command InstructionsTapped { get; set; }
        public Command ReportTapped { get; set; }
        public Command PrivacyPolicyTapped { get; set; }
        public Command AccessibilityDeclarationTapped { get; set; }
        public Command BackgroundInformationTapped { get; set; }
        public Command LocationAlwaysInformationTapped { get; set; }
        public Command MessagesTapped { get; set; }
        public Command InstructionDetailsTapped { get; set; }
        public Command TutorialTapped { get; set; }
        public Command CompassCalibrationInformationTapped { get; set; }
        public Command OpenUrlCommand { get; set; }

        public HelpViewModel()
        {
            InitCommands();
        }

        private void InitCommands()
        {
            try
            {
                // When MainPage is not a FlyoutPage, this command and the other FlyoutPage-based
                // ones do nothing.
                AboutTapped = new Command(async (sender) =>
                {
                    var aboutPage = new AboutPage();
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                        await mainPage.Detail.Navigation.PushAsync(aboutPage);
                });

                InstructionsTapped = new Command(async (sender) =>
                {
                    var instructionsPage = new InstructionsPage();
                    await Navigation.PushAsync(instructionsPage);
                });

                ReportTapped = new Command(async (sender) =>
                {
                    // The log path is looked up again on every tap, so the attachment check below
                    // always tests the current file.
                    string pathToLog = DependencyService.Get<ILogManager>().GetPathToLog();

                    // The subject is the localized text followed by the installed app version in
                    // parentheses.
                    EmailMessage message = new EmailMessage
                    {
                        Subject = $"{AppResources.EmailSubject} ({DependencyService.Get<Interfaces.IAppVersion>().GetInstalledVersion()})",
                        To = new System.Collections.Generic.List<string>() { "support@forestmaps.example" }
                    };

                    try
                    {
                        // The log is attached only when the file exists and the user answers Yes;
                        // every other path composes the same message without an attachment.
                        if (System.IO.File.Exists(pathToLog))
                        {
                            bool answer = await Application.Current.MainPage.DisplayAlert(AppResources.Question, AppResources.ReportQuestion, AppResources.Yes, AppResources.No);

                            if (answer)
                            {
                                message.Attachments.Add(new EmailAttachment(pathToLog));
                                await Email.ComposeAsync(message);
                            }
                            else
                            {
                                await Email.ComposeAsync(message);
                            }
                        }
                        else
                        {
                            await Email.ComposeAsync(message);
                        }
                    }
                    catch (FeatureNotSupportedException e)
                    {
                        // Only FeatureNotSupportedException, thrown when the device cannot compose
                        // email, is caught and logged here.
                        await Logger.Error(e);
                    }
                });

                PrivacyPolicyTapped = new Command(async (sender) =>
                {
                    await Launcher.OpenAsync(new Uri(AppResources.PrivacyPolicyUrl));
                });

                AccessibilityDeclarationTapped = new Command(async (sender) =>
                {
                    await Launcher.OpenAsync(new Uri(AppResources.AccessibilityDeclarationUrl));
                });

                BackgroundInformationTapped = new Command(async (sender) =>
                {
                    PopupSavingBatteryPage popup = new PopupSavingBatteryPage(false);
                    // Before the system settings open, the shared map route view model reached
                    // through App.Locator has its AfterSettings flag cleared.
                    popup.OpenSettingsClicked += (action, evt) =>
                    {
                        App.Locator.Map.MapRouteViewModel.AfterSettings = false;
                        BatteryService.OpenAppSettings();
                    };
                    await PopupNavigation.Instance.PushAsync(popup, true);
                });

                LocationAlwaysInformationTapped = new Command(async (sender) =>
                {
                    PopupRequestPermissionToLocationAlwaysPage popup = new PopupRequestPermissionToLocationAlwaysPage(false);
                    // Opens the same app settings page as the battery popup, but leaves the
                    // AfterSettings flag untouched.
                    popup.OpenSettingsClicked += (action, evt) => BatteryService.OpenAppSettings();
                    await PopupNavigation.Instance.PushAsync(popup, true);
                });

                MessagesTapped = new Command(async (sender) =>
                {
                    var messagesPage = new MessagesPage();
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                        await mainPage.Detail.Navigation.PushAsync(messagesPage);
                });

                InstructionDetailsTapped = new Command(async (sender) =>
                {
                    var instructionDetailsPage = new InstructionDetailsPage();
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                        await mainPage.Detail.Navigation.PushAsync(instructionDetailsPage);
                });

                TutorialTapped = new Command(async (sender) =>
                {
                    var tutorialPage = new TutorialPage();
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                        await mainPage.Detail.Navigation.PushAsync(tutorialPage);
                });

                CompassCalibrationInformationTapped = new Command(async (sender) =>
                {
                    PopupCompassCalibrationPage popup = new PopupCompassCalibrationPage(false);
                    await PopupNavigation.Instance.PushAsync(popup, true);
                });

                OpenUrlCommand = new Command(async (sender) =>
                {
                    try
                    {
                        // The command parameter is the URL. A null parameter throws here and ends
                        // up in the catch below.
                        string url = sender.ToString();
                        if (url.StartsWith("www"))
                            url = "https://" + url;
                        await Launcher.OpenAsync(new Uri(url));
                    }
                    catch (Exception e)
                    {
                        await Logger.Error(null, e.Message);
                    }
                });

            }
            catch (Exception e)
            {
                // This catch covers only building the commands, not running them; rethrowing makes
                // the constructor fail.
                Logger.Error(e);
                throw;
            }
            
        }
    }
}
