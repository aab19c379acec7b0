/*
 * Opens the search page and manages the map layers that hold search results. ShowSearchView first
 * empties any earlier results, then pushes SearchInitialPage onto the flyout's detail navigation
 * when offline or when IsOnline() returns true, and otherwise shows a no-internet alert.
 * FeatureSearchClicked and ClearSearchLayer find their layers by name, so they do nothing until
 * those layers are on the map.
 */
using draroTec.Model.DatabaseItems;
using draroTec.Views.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Mapsui;
using Mapsui.Layers;
using draroTec.ViewModel.Shapefile;
using draroTec.Resources.Localization;
using Mapsui.Nts.Extensions;

namespace draroTec.ViewModel.Map
{
    public class MapSearchViewModel
    {
        public async void ShowSearchView()
        {
            //kvůli refreshi vyhledávací vrstvy v online režimu
            if (App.Locator.Map.IsLayerOnMap("searchLayer")) ClearSearchLayer();

            //pokud je offline, offline rozhraní (aby bylo možné vyhledávat i bodové parcely a společnosti)
            if (App.Locator.Map.IsOffline == true)
            {
                if (Application.Current.MainPage is FlyoutPage mainPage)
                {
                    // Both branches push the same page and pass IsOffline, so the page chooses
                    // between the offline and online interfaces.
                    await mainPage.Detail.Navigation.PushAsync(new SearchInitialPage(App.Locator.Map.IsOffline));
                    mainPage.IsPresented = false; //Zavřít panel v Masteru
                }
            }
            else
            {
                //pokud je online, online rozhrání
                if (App.Locator.Map.IsOnline())
                {
                    if (Application.Current.MainPage is FlyoutPage mainPage)
                    {
                        await mainPage.Detail.Navigation.PushAsync(new SearchInitialPage(App.Locator.Map.IsOffline));
                        mainPage.IsPresented = false; //Zavřít panel v Masteru
                    }
                }
                else await Application.Current.MainPage.DisplayAlert(Resources.Localization.AppResources.Information, Resources.Localization.AppResources.NoInternet, Resources.Localization.AppResources.Close);
            }
        }

        public IFeature FeatureSearchClicked(MPoint worldPosition)
        {
            // FindLayer can match several layers with this name; only the first is used, and null
            // means no search has added it yet.
            var layer = App.Locator.Map.MapControl.Map.Layers.FindLayer("searchLayer").FirstOrDefault();

            // The rectangle is built from the single clicked point, so it has zero size and only
            // features at that spot are hit.
            return (layer != null) ? layer.GetFeatures(new MRect(worldPosition.X, worldPosition.Y), 1).FirstOrDefault() : null;  //v tolerant gpkg režimu můžeme najít více prvků, takže first
        }

        public void ClearSearchLayer()
        {
            var searchLayer = App.Locator.Map.MapControl.Map.Layers.FindLayer("searchLayer").FirstOrDefault();
            if (searchLayer != null)
            {
                ((MemoryLayer)searchLayer).Features = new List<IFeature>();
                App.Locator.Map.MapControl.RefreshGraphics();
            }
            var centroidLayer = App.Locator.Map.MapControl.Map.Layers.FindLayer("centroidLayer").FirstOrDefault();
            if (centroidLayer != null)
            {
                ((MemoryLayer)centroidLayer).Features = new List<IFeature>();
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }
    }
}
