/*
 * Shows a popup of the given strings. Tapping one plays a short shrink-and-restore animation,
 * raises OptionSelected, records the choice in SelectedOption, then closes the popup.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace draroTec.Views.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupMenuPage : PopupPage
    {
        public event EventHandler OptionSelected;
        public string SelectedOption = String.Empty;


        public PopupMenuPage(params string[] options)
        {
            InitializeComponent();
            // An empty options array shows an empty list.
            BindableLayout.SetItemsSource(OptionsListView, options);
        }

        private async void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            await (sender as Label).ScaleTo(0.9, 50, Easing.CubicOut);
            await (sender as Label).ScaleTo(1, 50, Easing.CubicIn);
            var option = (sender as Label)?.Text;
            // The chosen text is passed as the event's sender, not the page. SelectedOption is
            // assigned only afterwards, so handlers that read it still see the previous value.
            OptionSelected?.Invoke(option,EventArgs.Empty);
            SelectedOption = option;
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
