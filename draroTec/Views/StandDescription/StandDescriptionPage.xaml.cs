/*
 * Shows stand description data in collapsible sections, filled either from a feature-info Result
 * or from an offline downloaded subarea. The page and both loaders share the single
 * StandDescription view model from App.Locator. The constructor builds the storey and cue row
 * templates in code and hides most sections. Calling a CreateStandDescription overload has the
 * view model fill its collections, after which the page points the three bindable layouts at them.
 * Header buttons toggle section visibility, and tapping a storey or cue row sends that row's item
 * to a view model command.
 */
using System;
using GeometryUtils;
using draroTec.Model.OfflineData;
using draroTec.Resources.Localization;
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
            // The locator instance is the same object the CreateStandDescription overloads fill,
            // so bindings on this page see their results.
            BindingContext = App.Locator.StandDescription;
            BindableLayout.SetItemTemplate(StoreysListView, CreateStoreyItemTemplate());
            BindableLayout.SetItemTemplate(CuesListView, new DataTemplate(LoadCueItemTemplate));
            // These sections start collapsed. AddressStackLayout is not hidden here, so it keeps
            // the visibility it was given before this point.
            GeneralDataStackLayout.IsVisible = false;
            StoreysListView.IsVisible = false;
            SpeciesListView.IsVisible = false;
            CuesListView.IsVisible = false;
        }

        public void CreateStandDescription(Result featureInfoResult)
        {
            // The items sources are read only after the view model has been filled. If the view
            // model replaces its collection instances while filling, the layouts still get the new
            // ones. Setting the sources first could leave them bound to the old collections.
            App.Locator.StandDescription.CreateStandDescription(featureInfoResult);

            BindableLayout.SetItemsSource(StoreysListView, App.Locator.StandDescription.ArodStoreys);
            BindableLayout.SetItemsSource(SpeciesListView, App.Locator.StandDescription.StoreySpecies);
            BindableLayout.SetItemsSource(CuesListView, App.Locator.StandDescription.ArodCues);
        }
  
        public void CreateStandDescription(BelmetecDownloadedSubarea offlineStandDescription)
        {
            // Same order as the Result overload: fill the view model first, then bind the layouts
            // to its collections.
            App.Locator.StandDescription.CreateStandDescription(offlineStandDescription);

            BindableLayout.SetItemsSource(StoreysListView, App.Locator.StandDescription.ArodStoreys);
            BindableLayout.SetItemsSource(SpeciesListView, App.Locator.StandDescription.StoreySpecies);
            BindableLayout.SetItemsSource(CuesListView, App.Locator.StandDescription.ArodCues);
        }

        private void StoreysButton_OnClicked(object sender, EventArgs e)
        {
            // Each button flips its section's visibility, so repeated taps alternate between shown
            // and hidden.
            StoreysListView.IsVisible = !StoreysListView.IsVisible;
        }

        private void SpeciesButton_OnClicked(object sender, EventArgs e)
        {
            SpeciesListView.IsVisible = !SpeciesListView.IsVisible;
        }

        private void CuesButton_OnClicked(object sender, EventArgs e)
        {
            CuesListView.IsVisible = !CuesListView.IsVisible;
        }
        
        private void AddressButton_OnClicked(object sender, EventArgs e)
        {
            AddressStackLayout.IsVisible = !AddressStackLayout.IsVisible;
        }

        private void GeneralDataButton_OnClicked(object sender, EventArgs e)
        {
            GeneralDataStackLayout.IsVisible = !GeneralDataStackLayout.IsVisible;
        }

        private DataTemplate CreateStoreyItemTemplate()
        {
            // The factory runs once for each storey item, and each generated row has that
            // ArodStorey as its binding context.
            return new DataTemplate(() =>
            {
                var container = new StackLayout();

                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Color = Color.LightGray,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Binding to NotFirstElement hides the line above the first row, so separators
                // appear only between rows.
                separator.SetBinding(VisualElement.IsVisibleProperty, nameof(ArodStorey.NotFirstElement));
                container.Children.Add(separator);

                var details = new FlexLayout
                {
                    Wrap = FlexWrap.Wrap,
                    Padding = new Thickness(4),
                    AlignContent = FlexAlignContent.Start,
                    AlignItems = FlexAlignItems.Start
                };

                var tap = new TapGestureRecognizer();
                // The row's binding context is the storey, not the view model. The command is
                // therefore reached through the list layout's own BindingContext, and the "."
                // parameter binding passes the tapped storey itself.
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.StoreysListViewItemSelected", source: StoreysListView));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                details.GestureRecognizers.Add(tap);

                // The five fields are added in this order, and the wrapping FlexLayout flows them
                // onto new lines when the width runs out.
                details.Children.Add(CreateStoreyField(AppResources.Storey, nameof(ArodStorey.Storey)));
                details.Children.Add(CreateStoreyField(AppResources.Mixture, nameof(ArodStorey.Mixture)));
                details.Children.Add(CreateStoreyField(AppResources.Density, nameof(ArodStorey.Density)));
                details.Children.Add(CreateStoreyField(AppResources.DensityIndex, nameof(ArodStorey.DensityIndex)));
                details.Children.Add(CreateStoreyField(AppResources.TreeStock, nameof(ArodStorey.TreeStock)));

                container.Children.Add(details);
                return container;
            });
        }

        /// <summary>
        /// Builds a horizontal row with a fixed caption and a label bound to valuePath on the
        /// current item.
        /// </summary>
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

        /// <summary>
        /// The page's own resources are checked first, then the application's. A key missing from
        /// both, or a value that is not a Color, makes the lookup or the cast throw. The colour is
        /// copied once when the row is built, so it does not follow later resource changes.
        /// </summary>
        private Color FindColor(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Color)value;
            return (Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Returns object so it can be passed directly as the DataTemplate factory; it is called
        /// once for each cue item.
        /// </summary>
        private object LoadCueItemTemplate()
        {
            var root = new StackLayout();

            var separator = new BoxView
            {
                HeightRequest = 1d,
                Color = Color.LightGray,
                Margin = new Thickness(0, 5, 0, 0)
            };
            separator.SetBinding(VisualElement.IsVisibleProperty, nameof(ArodCue.NotFirstElement));
            root.Children.Add(separator);

            var flex = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Padding = new Thickness(4),
                AlignContent = FlexAlignContent.Start,
                AlignItems = FlexAlignItems.Start
            };

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.CuesListViewItemSelected", source: CuesListView));
            // The string path "." binds the tapped ArodCue itself as the command parameter, just
            // like the storey template.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            flex.GestureRecognizers.Add(tap);

            flex.Children.Add(CreateField(AppResources.SiteNr, nameof(ArodCue.SiteNr)));
            flex.Children.Add(CreateField(AppResources.Measure, nameof(ArodCue.Measure)));
            flex.Children.Add(CreateField(AppResources.Urgency, nameof(ArodCue.Urgency)));
            flex.Children.Add(CreateField(AppResources.CuttingNr, nameof(ArodCue.CuttingNr)));
            flex.Children.Add(CreateField(AppResources.CuttingArea, nameof(ArodCue.CuttingArea)));

            var volumeRow = new StackLayout { Orientation = StackOrientation.Horizontal };
            // VolumeText is rendered as HTML, so any markup it contains is drawn rather than shown
            // as text.
            var volumeName = new Label { TextType = TextType.Html };
            volumeName.SetBinding(Label.TextProperty, nameof(ArodCue.VolumeText), BindingMode.OneWay);
            // Unlike FindColor, a dynamic resource keeps this label's colour in step with later
            // changes to the resource.
            volumeName.SetDynamicResource(Label.TextColorProperty, "BelmetecName");
            volumeRow.Children.Add(volumeName);
            var volumeValue = new Label();
            volumeValue.SetBinding(Label.TextProperty, nameof(ArodCue.Volume));
            volumeValue.SetDynamicResource(Label.TextColorProperty, "BelmetecValue");
            volumeRow.Children.Add(volumeValue);
            flex.Children.Add(volumeRow);

            root.Children.Add(flex);
            return root;
        }

        /// <summary>
        /// Static, because it needs nothing from the page: its colours come from dynamic resources
        /// that are resolved through the element tree once the row is attached.
        /// </summary>
        private static StackLayout CreateField(string name, string valuePath)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };

            var nameLabel = new Label { Text = name };
            nameLabel.SetDynamicResource(Label.TextColorProperty, "BelmetecName");
            row.Children.Add(nameLabel);

            var valueLabel = new Label();
            valueLabel.SetBinding(Label.TextProperty, valuePath);
            valueLabel.SetDynamicResource(Label.TextColorProperty, "BelmetecValue");
            row.Children.Add(valueLabel);

            return row;
        }
    }
}
