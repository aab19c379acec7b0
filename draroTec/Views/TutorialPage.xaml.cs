/*
 * Builds eight tutorial slides in a fixed order, each pairing a background image file name with
 * localized text from the resource strings, and hands them to the view declared in the page's
 * markup.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using draroTec.Resources.Localization;

namespace draroTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TutorialPage : ContentPage
    {
        public TutorialPage()
        {
            // Must come first, because it creates the named elements from the markup and
            // TutorialView is null until it returns.
            InitializeComponent();

            // List order is slide order, and image names and text keys are numbered in step, so a
            // new slide needs both.
            var tutorialItems = new List<TutorialItem>
            {
                new TutorialItem {BackgroundImage = "tutorial1.png", TutorialText = AppResources.Tutorial1},
                new TutorialItem {BackgroundImage = "tutorial2.png", TutorialText = AppResources.Tutorial2},
                new TutorialItem {BackgroundImage = "tutorial3.png", TutorialText = AppResources.Tutorial3},
                new TutorialItem {BackgroundImage = "tutorial4.png", TutorialText = AppResources.Tutorial4},
                new TutorialItem {BackgroundImage = "tutorial5.png", TutorialText = AppResources.Tutorial5},
                new TutorialItem {BackgroundImage = "tutorial6.png", TutorialText = AppResources.Tutorial6},
                new TutorialItem {BackgroundImage = "tutorial7.png", TutorialText = AppResources.Tutorial7},
                new TutorialItem {BackgroundImage = "tutorial8.png", TutorialText = AppResources.Tutorial8},
            };

            // A plain List raises no change notifications, so the view shows exactly the eight
            // items present at this point.
            TutorialView.ItemsSource = tutorialItems;
        }
    }
}
