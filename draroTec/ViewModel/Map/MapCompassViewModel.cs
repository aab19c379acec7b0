using draroTec.Resources.Localization;
using draroTec.Views.Popups;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace draroTec.ViewModel.Map
{
    /// <summary>
    /// The compass pills on the map during navigation: "compass not working" when the compass
    /// could not be started, "no compass readings" while it runs but has sent nothing yet, and
    /// "calibrate the compass" once its readings turn the arrow. At most one pill is shown.
    /// </summary>
    public class MapCompassViewModel : BaseViewModel
    {
        private bool _isNavigating;
        private bool _compassStarted;
        private bool _readingReceived;

        public bool CompassNotWorkingIsVisible => _isNavigating && !_compassStarted;
        public bool CompassErrorIsVisible => _isNavigating && _compassStarted && !_readingReceived;
        public bool CalibrateCompassIsVisible => _isNavigating && _readingReceived;

        /// <summary>
        /// Opens the calibration help without the "do not show again" choice, which belongs to
        /// the popup shown when navigation is switched on.
        /// </summary>
        public Command CalibrateCompassCommand { get; } =
            new Command(async () => await PopupNavigation.Instance.PushAsync(new PopupCompassCalibrationPage(false)));

        public Command ShowCompassErrorCommand { get; } = new Command(async () =>
            await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.CompassNoValues, "OK"));

        public Command ShowCompassNotWorkingCommand { get; } = new Command(async () =>
            await Application.Current.MainPage.DisplayAlert(AppResources.Warning, AppResources.CompassNotWorking, "OK"));

        /// <summary>
        /// Called when navigation has started the compass and when navigation stops; readings
        /// received before count no more.
        /// </summary>
        public void SetCompassState(bool isNavigating, bool compassStarted)
        {
            _isNavigating = isNavigating;
            _compassStarted = compassStarted;
            _readingReceived = false;
            RaiseVisibilityChanged();
        }

        /// <summary>
        /// Called on the main thread for each compass reading during navigation; only the first
        /// one changes the pills.
        /// </summary>
        public void ReadingReceived()
        {
            if (_readingReceived)
                return;
            _readingReceived = true;
            RaiseVisibilityChanged();
        }

        private void RaiseVisibilityChanged()
        {
            OnPropertyChanged(nameof(CompassNotWorkingIsVisible));
            OnPropertyChanged(nameof(CompassErrorIsVisible));
            OnPropertyChanged(nameof(CalibrateCompassIsVisible));
        }
    }
}
