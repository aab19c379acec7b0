using System;
using draroTec.ViewModel.StandDescription;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StandDescriptionPage : ContentPage
    {
        StandDescriptionViewModel viewModel;
        public StandDescriptionPage()
        {
            InitializeComponent();
            // The cast must follow InitializeComponent, which sets the BindingContext from the
            // XAML. Any other context type throws InvalidCastException here.
            viewModel = (StandDescriptionViewModel)this.BindingContext;
        }


        private void AddArodAdditionalCoenosisStorey_Clicked(object sender, EventArgs e)
        {
            // Only this section creates storeys with false; the other sections pass true.
            ArodAdditionalCoenosis.ArodAdditionalCoenosisStoreys.Add(new ArodStorey(false));
        }

        private void AddArodFirstStorey_Clicked(object sender, EventArgs e)
        {
            ArodFirst.ArodStoreys.Add(new ArodStorey(true));
        }

        private void AddArodSecondStorey_Clicked(object sender, EventArgs e)
        {
            ArodSecond.ArodStoreys.Add(new ArodStorey(true));
        }



        /// <summary>
        /// This is async void, so an exception from the share request is not returned to a caller
        /// and goes to the UI synchronization context.
        /// </summary>
        async void XfControlsGigaStand_Tapped(object sender, EventArgs e)
        {
            // The file is given as a relative resource path.
            await Share.RequestAsync(new ShareFileRequest
            {
                Title = "Příklad",
                File = new ShareFile(@"Resources/Images/Uzavirky-Izolace-Lesnictvi.jpg")
            });
        }

        private void AddArodDiscoiseFirstStorey_Clicked(object sender, EventArgs e)
        {
            ArodDiscoisFirst.ArodStoreys.Add(new ArodStorey(true));
        }

        private void AddArodDiscoiseSecondStorey_Clicked(object sender, EventArgs e)
        {
            ArodDiscoisSecond.ArodStoreys.Add(new ArodStorey(true));
        }

        private void SubarodToleranceTapped(object sender, EventArgs e)
        {
            var img = ((TappedEventArgs)e).Parameter;


            // The explicit cast throws if the tap parameter is not a string. A null parameter
            // fails the pattern, so the label stays unchanged.
            if ((string)img is string s)
            {
                viewModel.ToleranceLabel = s;
            }
        }

        private void ArodToleranceTapped(object sender, EventArgs e)
        {
            var img = ((TappedEventArgs)e).Parameter;


            if ((string)img is string s)
            {
                viewModel.ToleranceLabel = s;
            }
        }

        private void Towercola_OnTapped(object sender, EventArgs e)
        {
            var img = ((TappedEventArgs)e).Parameter;


            // This tap sets the height label, while the two tolerance handlers share
            // ToleranceLabel.
            if ((string)img is string s)
            {
                viewModel.HeightLabel = s;
            }
        }
    }

    public class StandDescriptionViewModelPair
    {
        public StandDescriptionViewModel ViewModel { get; set; }
        public StandDescriptionPage View { get; set; }

        public StandDescriptionViewModelPair(StandDescriptionViewModel viewModel, StandDescriptionPage view)
        {
            ViewModel = viewModel;
            View = view;
        }
    }
}
