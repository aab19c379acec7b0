using System.Linq;
using draroTec.Resources.Localization;
using Xamarin.Forms;

namespace draroTec.Views.PointsAndRoutes
{
    public partial class PointsAndRoutesPage : TabbedPage
    {
        private sealed partial class dk
        {
            internal object LoadDataTemplate()
            {
                var viewCell = new ViewCell();

                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(5, 0, 15, 0)
                };
                // Row background follows the item's Selected flag through a converter from the
                // resources; if that converter is missing, the cast yields null and the binding
                // shows the raw value.
                rowLayout.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("Selected", converter: (IValueConverter)FindResource("BoolToBackgroundColorConverter")));
                // The whole row is exposed to screen readers under the route name, so the labels
                // inside do not each need to be read.
                AutomationProperties.SetIsInAccessibleTree(rowLayout, true);
                rowLayout.SetBinding(AutomationProperties.NameProperty, new Binding("Name"));

                var infoLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center
                };

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                infoLayout.Children.Add(nameLabel);

                var descriptionLabel = new Label();
                // The description label is hidden when the route has no description, so empty rows
                // keep no gap.
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDescriptionVisible"));
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
                descriptionLabel.FontSize = (double)FindResource("ListViewFontSizeSmaller");
                descriptionLabel.FontAttributes = FontAttributes.Italic;
                descriptionLabel.TextColor = (Color)FindResource("BelmetecDarkOrange");
                infoLayout.Children.Add(descriptionLabel);

                var statsLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                // The length and duration icons are image buttons with no command; tapping them
                // does nothing.
                statsLayout.Children.Add(new ImageButton
                {
                    Aspect = Aspect.Fill,
                    WidthRequest = 28,
                    HeightRequest = 28,
                    Source = "length.png",
                    BackgroundColor = Color.Transparent
                });

                var lengthLabel = new Label { TextColor = Color.Red };
                lengthLabel.SetBinding(Label.TextProperty, new Binding("Length"));
                statsLayout.Children.Add(lengthLabel);

                statsLayout.Children.Add(new ImageButton
                {
                    Aspect = Aspect.Fill,
                    WidthRequest = 28,
                    HeightRequest = 28,
                    Source = "duration.png",
                    BackgroundColor = Color.Transparent
                });

                var durationLabel = new Label { TextColor = Color.Red };
                durationLabel.SetBinding(Label.TextProperty, new Binding("Duration"));
                statsLayout.Children.Add(durationLabel);

                infoLayout.Children.Add(statsLayout);

                var colorFrame = new Frame
                {
                    CornerRadius = 5,
                    BackgroundColor = (Color)FindResource("BoxViewColor"),
                    Padding = new Thickness(5)
                };

                var pickColorTap = new TapGestureRecognizer();
                // The command lives on the list's binding context, not on the row item, so the
                // binding reaches it through the list view named "RoutesListView"; the tapped
                // route itself is passed as the parameter.
                pickColorTap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.PickColorCommand", source: FindReference("RoutesListView")));
                pickColorTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                colorFrame.GestureRecognizers.Add(pickColorTap);

                var colorLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = (Color)FindResource("BoxViewColor")
                };

                colorLayout.Children.Add(new Label
                {
                    TextColor = (Color)FindResource("BelmetecBlueDarker"),
                    Text = AppResources.ChangeColor,
                    FontAttributes = FontAttributes.Italic,
                    BackgroundColor = (Color)FindResource("BoxViewColor")
                });

                var colorBox = new BoxView
                {
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 10,
                    WidthRequest = 100,
                    CornerRadius = new CornerRadius(5)
                };
                // The colour sample shows the route colour as a Xamarin.Forms colour, so it
                // updates with the route when the picker changes it.
                colorBox.SetBinding(BoxView.ColorProperty, new Binding("RouteColorAsXamarinFormsColor"));
                colorLayout.Children.Add(colorBox);

                colorFrame.Content = colorLayout;
                infoLayout.Children.Add(colorFrame);
                rowLayout.Children.Add(infoLayout);

                var switchLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // The switch area is read with its own description, while the switch itself is
                // hidden from the accessibility tree so it is not announced twice.
                AutomationProperties.SetIsInAccessibleTree(switchLayout, true);
                switchLayout.SetBinding(AutomationProperties.NameProperty, new Binding("RouteSwitchDescription"));
                // On iOS only, extra right padding keeps the switch away from the cell edge.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    switchLayout.Padding = new Thickness(0, 0, 20, 0);
                }

                var photosImage = new Image
                {
                    Source = "aparat.png",
                    HeightRequest = 30,
                    WidthRequest = 30,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                // The camera marker appears only for routes that have photos.
                photosImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhotos"));
                switchLayout.Children.Add(photosImage);

                var visibleSwitch = new Switch
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                AutomationProperties.SetIsInAccessibleTree(visibleSwitch, false);
                // Toggling the switch writes back to the route's Visible flag, which shows or
                // hides the route on the map.
                visibleSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Visible"));
                switchLayout.Children.Add(visibleSwitch);

                rowLayout.Children.Add(switchLayout);

                viewCell.View = rowLayout;
                return viewCell;
            }

            private object FindResource(string key)
            {
                // Searches the enclosing elements in the order of parentValues, so the first
                // element holding the key wins and a closer page or list resource overrides the
                // application one.
                foreach (var element in parentValues.OfType<VisualElement>())
                {
                    // Resources can be null on an element that never declared any, so it is
                    // checked before lookup.
                    if (element.Resources != null && element.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }

                // Falls back to application resources; when the key is nowhere, null is returned,
                // and the casts in LoadDataTemplate then fail for value types such as Color or
                // double.
                object appValue = null;
                Application.Current?.Resources?.TryGetValue(key, out appValue);
                return appValue;
            }

            private object FindReference(string name)
            {
                // Returns the first named element found while walking parentValues; null if no
                // element knows the name.
                foreach (var element in parentValues.OfType<Element>())
                {
                    var found = element.FindByName<object>(name);
                    if (found != null)
                    {
                        return found;
                    }
                }

                return null;
            }
        }
    }
}
