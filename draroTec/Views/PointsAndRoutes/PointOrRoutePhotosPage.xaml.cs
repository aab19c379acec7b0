using System;
using System.IO;
using System.Linq;
using draroTec.Model.DatabaseItems;
using draroTec.Resources.Localization;
using draroTec.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.PointsAndRoutes
{
    /// <summary>
    /// Adds, shows and deletes the photos of a point or a route. The photos are changed on the item
    /// itself: the caller saves it on PointEdited/RouteEdited and reloads it on Cancelled.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointOrRoutePhotosPage : ContentPage
    {
        private static readonly ILogger Logger = DependencyService.Get<ILogManager>().GetLog();
        private readonly BelmetecPoint _point;
        private readonly BelmetecRoute _route;

        public event EventHandler PointEdited;
        public event EventHandler RouteEdited;
        public event EventHandler Cancelled;

        public PointOrRoutePhotosPage(BelmetecPoint point)
        {
            InitializeComponent();
            _point = point;
            BindingContext = point;
        }

        public PointOrRoutePhotosPage(BelmetecRoute route)
        {
            InitializeComponent();
            _route = route;
            BindingContext = route;
        }

        /// <summary>
        /// Adds the picked image's bytes as a new photo. A new list is set, so the page and
        /// HasPhotos follow.
        /// </summary>
        private async void OnAddClicked(object sender, EventArgs e)
        {
            try
            {
                var file = await FilePicker.PickAsync(PickOptions.Images);
                if (file == null) return;

                var memory = new MemoryStream();
                using (var stream = await file.OpenReadAsync())
                    await stream.CopyToAsync(memory);

                // The owner's id goes first: the photo's temporary id is set when Photo is.
                if (_point != null)
                    _point.Photos = _point.Photos.Append(new BelmetecPointPhoto { PointId = _point.PointId, Photo = memory.ToArray() }).ToList();
                else
                    _route.Photos = _route.Photos.Append(new BelmetecRoutePhoto { RouteId = _route.RouteId, Photo = memory.ToArray() }).ToList();
            }
            catch (Exception exception)
            {
                await Logger.Error(exception);
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (!await DisplayAlert(AppResources.Question, AppResources.DeletePhotosQuestion, AppResources.Yes, AppResources.No))
                return;

            if (_point != null)
            {
                _point.Photos = _point.Photos.Where(x => !x.Selected).ToList();
                _point.OnPhotoSelectionChanged();
            }
            else
            {
                _route.Photos = _route.Photos.Where(x => !x.Selected).ToList();
                _route.OnPhotoSelectionChanged();
            }
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            await Navigation.PopModalAsync(false);
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync(false);
            if (_point != null)
                PointEdited?.Invoke(this, EventArgs.Empty);
            else
                RouteEdited?.Invoke(this, EventArgs.Empty);
        }
    }
}
