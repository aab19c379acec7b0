/*
 * A modal page creates or edits the WMS service object it is bound to. On save, a new entry whose
 * address DoesWmsExist reports asks the user to confirm first. A loading popup then runs a
 * callback that raises Added, passing a token from a fresh cancellation source the popup also
 * holds, for new entries, or Edited otherwise, and the page closes itself.
 */
using draroTec.Controls;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using draroTec.Views.Popups;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Wms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WmsServicePage : ContentPage
    {
        public delegate void AddedWmsEventHandler(object sender, CancellationToken cancellationToken);
        public event AddedWmsEventHandler Added;
        public event EventHandler Edited;
        readonly bool _newWmsService;
        private CancellationTokenSource _tokenSource;
        private CancellationToken _cancellationToken;

        public WmsServicePage(BelmetecWmsService belmetecWmsService)
        {
            InitializeComponent();

            // An entry counts as new only when both Name and Address are null or empty; Name "x"
            // with Address "" is treated as existing.
            if (string.IsNullOrEmpty(belmetecWmsService.Name) && string.IsNullOrEmpty(belmetecWmsService.Address))
            {
                _newWmsService = true;
            }

            if (!_newWmsService)
                AddressLabel.IsEnabled = false;

            BindingContext = belmetecWmsService;
        }
        /// <summary>
        /// Returning true swallows the hardware back button, so the page closes only through Cancel
        /// or Save.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Each save makes a new source, so cancelling through the popup reaches only this
            // save's Added handler.
            _tokenSource = new CancellationTokenSource();
            _cancellationToken = _tokenSource.Token;
            if (_newWmsService && App.Locator.Wms.DoesWmsExist(AddressLabel.Text))
            {
                var answer = await DisplayAlert(AppResources.Question, AppResources.WmsExists, AppResources.Yes, AppResources.No);
                // Declining stops the save with no popup, leaving the page open.
                if (!answer)
                    return;
            }

            PopupLoadingPage popup = new PopupLoadingPage(() =>
            {
                if (_newWmsService)
                    OnAdded(_cancellationToken);
                else
                    OnEdited();
            }, _tokenSource);

            await PopupNavigation.Instance.PushAsync(popup);
            await Navigation.PopModalAsync(false);
        }

        void OnAdded(CancellationToken cancellationToken) => Added?.Invoke(this, cancellationToken);
        void OnEdited() => Edited?.Invoke(this, EventArgs.Empty);
    }
}
