using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Localization = draroTec.Resources.Localization;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace draroTec.Views.Popups {
	public partial class PopupLoadingPage {

		private readonly CancellationTokenSource _tokenSource;

		public PopupLoadingPage(Action taskToRun, CancellationTokenSource tokenSource) {
			InitializeComponent();
			CloseWhenBackgroundIsClicked = false;
			_tokenSource = tokenSource;

			var task = Task.Run(taskToRun);

			// Closes the overlay whenever the task ends, whether it finished, faulted or was
			// cancelled, on the UI thread, unless the cancel button has already closed it.
			task.ContinueWith(t => Device.BeginInvokeOnMainThread(async () =>
			{
				if (PopupNavigation.Instance.PopupStack.Contains(this))
					await PopupNavigation.Instance.PopAsync(false);
			}));
		}

		private async void OnCancelClicked(object sender, EventArgs e) {
			var answer = await Application.Current.MainPage.DisplayAlert(Localization.AppResources.Question,
				Localization.AppResources.CancelAddingWms, Localization.AppResources.Yes, Localization.AppResources.No);
			if (answer) {
				// Cancellation is cooperative: this only signals the token, so the task stops only
				// if it checks it.
				_tokenSource.Cancel();
				await PopupNavigation.Instance.PopAsync(false);
			}
		}
	}
}
