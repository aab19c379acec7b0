/*
 * Shows the WMS services as a grouped list bound to the shared WMS view model, refreshes or
 * scrolls that list when the view model raises events, and asks for confirmation before deleting.
 * The static field makes sure only the newest page handles those events. When the page disappears,
 * the map's WMS layers are refreshed.
 */
using System;
using draroTec.Model.Wms;
using draroTec.Resources.Localization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace draroTec.Views.Wms;

public partial class WmsServicesPage
{
    /// <summary>
    /// The menu builds a new page on every language change; only the newest page listens to the
    /// shared view model, so the pages it replaced are let go.
    /// </summary>
    private static WmsServicesPage _listeningPage;

    public WmsServicesPage()
    {
        InitializeComponent();
        BindingContext = App.Locator.Wms;
        WmsServicesListView.ItemsSource = App.Locator.Wms.WmsServices;
        // Unhook the page being replaced so its handlers no longer touch a list that is off
        // screen.
        if (_listeningPage != null)
        {
            App.Locator.Wms.ItemMoved -= _listeningPage.Wms_ItemMoved;
            App.Locator.Wms.UpAndDownVisibilityChanged -= _listeningPage.Wms_UpAndDownVisibilityChanged;
            App.Locator.Wms.StatusesUpdated -= _listeningPage.Wms_StatusesUpdated;
        }
        _listeningPage = this;
        // Removing before adding keeps at most one subscription per handler.
        App.Locator.Wms.ItemMoved -= Wms_ItemMoved;
        App.Locator.Wms.ItemMoved += Wms_ItemMoved;
        App.Locator.Wms.UpAndDownVisibilityChanged -= Wms_UpAndDownVisibilityChanged;
        App.Locator.Wms.UpAndDownVisibilityChanged += Wms_UpAndDownVisibilityChanged;
        App.Locator.Wms.StatusesUpdated -= Wms_StatusesUpdated;
        App.Locator.Wms.StatusesUpdated += Wms_StatusesUpdated;
    }

    private void Wms_StatusesUpdated(object sender, EventArgs e)
    {
        // Assigning the same collection again would not change the bindable property, so clearing
        // it first forces the list to rebuild its rows with the new statuses.
        WmsServicesListView.ItemsSource = null;
        WmsServicesListView.ItemsSource = App.Locator.Wms.WmsServices;
    }

    private void Wms_ItemMoved(object sender, EventArgs e)
    {
        // WmsServices holds groups, and SelectedItem is one of them, so the index below is a group
        // index.
        if (App.Locator.Wms.SelectedItem != null)
        {
            int selectedItemIndex = App.Locator.Wms.WmsServices.IndexOf(App.Locator.Wms.SelectedItem);
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // On iOS the list scrolls to a row, not to a group. It uses the group's first row
                // or, if the group is empty, a neighbouring group's row.
                if (App.Locator.Wms.SelectedItem.Count > 0)
                {
                    WmsServicesListView.ScrollTo(App.Locator.Wms.SelectedItem[0], ScrollToPosition.Start, false);
                }
                else
                {
                    // For example, if group 2 is empty and group 1 has 3 rows, the list scrolls to
                    // group 1's row at index 2.
                    if (selectedItemIndex > 0)
                    {
                        WmsGroup prevGroup = App.Locator.Wms.WmsServices[selectedItemIndex - 1];
                        if (prevGroup.Count > 0)
                            Device.BeginInvokeOnMainThread(() => WmsServicesListView.ScrollTo(prevGroup[prevGroup.Count - 1], ScrollToPosition.Start, false));
                    }
                    else
                    {
                        WmsGroup nextGroup = App.Locator.Wms.WmsServices[selectedItemIndex + 1];
                        if (nextGroup.Count > 0)
                            Device.BeginInvokeOnMainThread(() => WmsServicesListView.ScrollTo(nextGroup[0], ScrollToPosition.Start, false));
                    }
                }
            }
            else if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Passing the group as the scroll target scrolls the group into view.
                Device.BeginInvokeOnMainThread(() => WmsServicesListView.ScrollTo(null, App.Locator.Wms.SelectedItem, ScrollToPosition.MakeVisible, false));
            }
        }
    }

    private void Wms_UpAndDownVisibilityChanged(object sender, EventArgs e)
    {
        if (App.Locator.Wms.SelectedItem != null)
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                int selectedItemIndex = App.Locator.Wms.WmsServices.IndexOf(App.Locator.Wms.SelectedItem);
                // This scrolls to the group below the selected one so the selection stays in view.
                // For example, with 5 groups, selected index 1 scrolls to 2, and selected index 4
                // stays at 4.
                int indexToScroll = App.Locator.Wms.WmsServices.Count - 1 == selectedItemIndex
                    ? selectedItemIndex
                    : selectedItemIndex + 1;
                Device.BeginInvokeOnMainThread(() => WmsServicesListView.ScrollTo(null, App.Locator.Wms.WmsServices[indexToScroll], ScrollToPosition.MakeVisible, false));
            }
        }
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        bool answer = await DisplayAlert(AppResources.Question, AppResources.DeleteWmsQuestion, AppResources.Yes,
            AppResources.No);
        // The delete command runs only after the user answers yes.
        if (answer)
            App.Locator.Wms.DeleteClicked.Execute(null);
    }

    protected override async void OnDisappearing()
    {
        // The map refresh is awaited, so base.OnDisappearing runs only after it completes.
        await App.Locator.Map.MapWmsViewModel.RefreshWmsServicesOnMap();
        base.OnDisappearing();
    }

    private async void OnWmsLoadingFailedClicked(object sender, EventArgs e)
    {
        await DisplayAlert(AppResources.Error, AppResources.WmsLoadingError, "OK");
    }
}
