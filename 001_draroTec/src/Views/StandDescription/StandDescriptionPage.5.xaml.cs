using draroTec.ViewModel.StandDescription;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StandDescriptionPage : ContentPage
    {
        public StandDescriptionPage()
        {
            InitializeComponent();            
        }

        /// <summary>
        /// Each time the binding context changes, the new view model's data is loaded, so attaching
        /// a view model triggers its load. The context must be a StandDescriptionVM, because any
        /// other type or a null context gives null here and the Execute call throws.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var bc = BindingContext as StandDescriptionVM;
            bc.LoadDataCommand.Execute(null);
        }

        private static DataTemplate CreateStoreySpeciesTemplate()
        {
            return new DataTemplate(() =>
            {
                var separator = new BoxView();
                // The separator shows only between rows, so the first row gets no divider above
                // it.
                separator.SetBinding(IsVisibleProperty, nameof(StoreySpecies.NotFirstElement), BindingMode.TwoWay);

                var storey = new Entry();
                storey.SetBinding(Entry.TextProperty, nameof(StoreySpecies.Storey));

                var species = new Entry();
                species.SetBinding(Entry.TextProperty, nameof(StoreySpecies.Species));

                var layout = new StackLayout();
                layout.Children.Add(separator);
                layout.Children.Add(storey);
                layout.Children.Add(species);
                // Share and age both follow the same visibility flag, so they appear or hide
                // together.
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.PartCd), nameof(StoreySpecies.IsBlockForPodszVisible)));
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.Age), nameof(StoreySpecies.IsBlockForPodszVisible)));
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.D13), nameof(StoreySpecies.IsD13Visible)));
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.H), nameof(StoreySpecies.IsHVisible)));
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.SiteClass), nameof(StoreySpecies.IsSiteClassVisible)));
                layout.Children.Add(CreateStoreySpeciesEntry(nameof(StoreySpecies.Volume), nameof(StoreySpecies.IsVolumeVisible)));
                return layout;
            });
        }

        /// <summary>
        /// Builds one entry whose text and visibility both bind to the row, so each field can be
        /// hidden when it does not apply to that row.
        /// </summary>
        private static View CreateStoreySpeciesEntry(string textPath, string visiblePath)
        {
            var entry = new Entry();
            entry.SetBinding(Entry.TextProperty, textPath);
            entry.SetBinding(IsVisibleProperty, visiblePath);
            return entry;
        }
    }
}
