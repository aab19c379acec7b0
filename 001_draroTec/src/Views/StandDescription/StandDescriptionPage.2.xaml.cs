using draroTec.Resources.Localization;
using draroTec.ViewModel.StandDescription;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.StandDescription
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StandDescriptionPage : ContentPage
    {
        public StandDescriptionPage(StandDescriptionVM standDescriptionVM)
        {
            InitializeComponent();
            // Runs before BindingContext is set, so the first binding pass sees the state it
            // prepares.
            standDescriptionVM.OnNavigatedTo();
            BindingContext = standDescriptionVM;
        }

        /// <summary>
        /// The factory runs once per realized row, so every row gets its own controls and gesture
        /// recognizer.
        /// </summary>
        private DataTemplate CreateStoreyItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var container = new StackLayout();

                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Color = Color.LightGray,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Hidden on the first row, so separators only appear between rows.
                separator.SetBinding(VisualElement.IsVisibleProperty, nameof(ArodStorey.NotFirstElement));
                container.Children.Add(separator);

                // Wrapping lets the five fields flow onto extra lines on narrow screens.
                var details = new FlexLayout
                {
                    Wrap = FlexWrap.Wrap,
                    Padding = new Thickness(4),
                    AlignContent = FlexAlignContent.Start,
                    AlignItems = FlexAlignItems.Start
                };

                var tap = new TapGestureRecognizer();
                // The command lives on the page's view model, not on the row, so it is bound
                // through the list view's BindingContext; the row's own BindingContext is the
                // storey.
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.StoreysListViewItemSelected", source: StoreysListView));
                // "." passes the whole storey object as the command parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                details.GestureRecognizers.Add(tap);

                details.Children.Add(CreateStoreyField(AppResources.Storey, nameof(ArodStorey.Storey)));
                details.Children.Add(CreateStoreyField(AppResources.Mixture, nameof(ArodStorey.Mixture)));
                details.Children.Add(CreateStoreyField(AppResources.Density, nameof(ArodStorey.Density)));
                details.Children.Add(CreateStoreyField(AppResources.DensityIndex, nameof(ArodStorey.DensityIndex)));
                details.Children.Add(CreateStoreyField(AppResources.TreeStock, nameof(ArodStorey.TreeStock)));

                container.Children.Add(details);
                return container;
            });
        }

        private View CreateStoreyField(string name, string valuePath)
        {
            var field = new StackLayout { Orientation = StackOrientation.Horizontal };

            field.Children.Add(new Label
            {
                Text = name,
                TextColor = FindColor("BelmetecName")
            });

            var value = new Label { TextColor = FindColor("BelmetecValue") };
            value.SetBinding(Label.TextProperty, valuePath);
            field.Children.Add(value);

            return field;
        }

        private Color FindColor(string key)
        {
            // Page-level resources take precedence; otherwise the key must exist in the
            // application resources, or the indexer throws.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Color)value;
            return (Color)Application.Current.Resources[key];
        }
    }
}
