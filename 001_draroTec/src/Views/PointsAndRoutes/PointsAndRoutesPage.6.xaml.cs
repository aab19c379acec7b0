using draroTec.Model.DatabaseItems;
using Xamarin.Forms;

namespace draroTec.Views.PointsAndRoutes
{
    public partial class PointsAndRoutesPage : TabbedPage
    {
        /// <summary>
        /// Each row's BindingContext is a BelmetecRoute, so every path below is a BelmetecRoute property, and
        /// nameof keeps them in step with renames.
        /// </summary>
        private DataTemplate CreateRouteItemTemplate()
        {
            // The factory runs for each cell that is created, so every control must be built
            // inside it; a view can have only one parent, so instances shared across rows would
            // break.
            return new DataTemplate(() =>
            {
                var selectedCheckBox = new CheckBox();
                selectedCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(BelmetecRoute.Selected), BindingMode.TwoWay);

                var nameEntry = new Entry();
                nameEntry.SetBinding(Entry.TextProperty, nameof(BelmetecRoute.Name), BindingMode.TwoWay);

                var titleEntry = new Entry();
                titleEntry.SetBinding(Entry.TextProperty, nameof(BelmetecRoute.Name), BindingMode.TwoWay);

                var descriptionEditor = new Editor();
                descriptionEditor.SetBinding(VisualElement.IsVisibleProperty, nameof(BelmetecRoute.IsDescriptionVisible));
                descriptionEditor.SetBinding(Editor.TextProperty, nameof(BelmetecRoute.Description), BindingMode.TwoWay);

                var lengthLabel = new Label();
                lengthLabel.SetBinding(Label.TextProperty, nameof(BelmetecRoute.Length));

                var durationEntry = new Entry();
                durationEntry.SetBinding(Entry.TextProperty, nameof(BelmetecRoute.Duration), BindingMode.TwoWay);

                var menuButton = new ImageButton();
                // "." binds the parameter to the row's BelmetecRoute itself rather than one of its
                // properties.
                menuButton.SetBinding(ImageButton.CommandParameterProperty, ".");

                var colorBox = new BoxView();
                colorBox.SetBinding(BoxView.ColorProperty, nameof(BelmetecRoute.RouteColorAsXamarinFormsColor));

                var switchDescriptionLabel = new Label();
                switchDescriptionLabel.SetBinding(Label.TextProperty, nameof(BelmetecRoute.RouteSwitchDescription));

                var photosIndicator = new Label();
                photosIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(BelmetecRoute.HasPhotos));

                var visibleSwitch = new Switch();
                visibleSwitch.SetBinding(Switch.IsToggledProperty, nameof(BelmetecRoute.Visible), BindingMode.TwoWay);

                var layout = new StackLayout
                {
                    Children =
                    {
                        selectedCheckBox,
                        nameEntry,
                        titleEntry,
                        descriptionEditor,
                        lengthLabel,
                        durationEntry,
                        menuButton,
                        colorBox,
                        switchDescriptionLabel,
                        photosIndicator,
                        visibleSwitch
                    }
                };

                // A ListView item template needs a Cell rather than a View, hence the ViewCell
                // wrapper.
                return new ViewCell { View = new ContentView { Content = layout } };
            });
        }
    }
}
