/*
 * Shows one photo on its own page and closes it, via the modal stack, when the image button is
 * clicked.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.PointsAndRoutes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoPage : ContentPage
    {
        public PhotoPage(ImageSource photoImageSource)
        {
            InitializeComponent();
            // Photo exists only after InitializeComponent, so the source is set after it.
            this.Photo.Source = photoImageSource;
        }

        private void ImageButton_OnClicked(object sender, EventArgs e)
        {
            // The pop is not awaited.
            Navigation.PopModalAsync();
        }
    }
}
