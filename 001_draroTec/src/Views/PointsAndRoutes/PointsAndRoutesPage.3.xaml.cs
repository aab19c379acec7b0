using Xamarin.Forms;

namespace draroTec.Views.PointsAndRoutes
{
    public partial class PointsAndRoutesPage : TabbedPage
    {
        private sealed partial class PointCellTemplate
        {
            /// <summary>
            /// Builds one list row per call, so each cell gets its own views and bindings.
            /// </summary>
            internal object LoadDataTemplate()
            {
                ViewCell viewCell = new ViewCell();

                StackLayout rowLayout = new StackLayout
                {
                    Padding = new Thickness(5.0, 0.0, 15.0, 0.0),
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                // Row background follows the Selected flag through a converter, so a selected row
                // gets its highlight without code in the page.
                rowLayout.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("Selected", converter: (IValueConverter)FindResource("BoolToBackgroundColorConverter")));
                // The whole row is one accessible element named after the point, so its children
                // are not read out separately.
                AutomationProperties.SetIsInAccessibleTree(rowLayout, true);
                rowLayout.SetBinding(AutomationProperties.NameProperty, new Binding("Name"));

                StackLayout textLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center
                };

                Label nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                textLayout.Children.Add(nameLabel);

                Label descriptionLabel = new Label();
                // The italic description line is shown only when IsDescriptionVisible is true, not
                // based on Description being empty.
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDescriptionVisible"));
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("Description"));
                descriptionLabel.FontSize = (double)FindResource("ListViewFontSizeSmaller");
                descriptionLabel.FontAttributes = FontAttributes.Italic;
                descriptionLabel.TextColor = (Color)FindResource("BelmetecDarkOrange");
                textLayout.Children.Add(descriptionLabel);

                rowLayout.Children.Add(textLayout);

                StackLayout switchLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                AutomationProperties.SetIsInAccessibleTree(switchLayout, true);
                switchLayout.SetBinding(AutomationProperties.NameProperty, new Binding("PointSwitchDescription"));
                // Extra padding applies only on iOS; other platforms keep the default spacing.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    switchLayout.Padding = new Thickness(5.0, 5.0, 20.0, 10.0);
                }

                Image photoImage = new Image
                {
                    Source = ImageSource.FromFile("aparat.png"),
                    HeightRequest = 30.0,
                    WidthRequest = 30.0,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                // The camera icon shows only when HasPhotos is true; the switch stays in place
                // either way.
                photoImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhotos"));
                switchLayout.Children.Add(photoImage);

                Switch visibleSwitch = new Switch();
                // The switch itself is hidden from accessibility so screen readers announce the
                // surrounding layout once, named by PointSwitchDescription, instead of a bare
                // unnamed toggle.
                AutomationProperties.SetIsInAccessibleTree(visibleSwitch, false);
                visibleSwitch.SetBinding(Switch.IsToggledProperty, new Binding("Visible"));
                visibleSwitch.HorizontalOptions = LayoutOptions.EndAndExpand;
                visibleSwitch.VerticalOptions = LayoutOptions.CenterAndExpand;
                switchLayout.Children.Add(visibleSwitch);

                rowLayout.Children.Add(switchLayout);
                viewCell.View = rowLayout;
                return viewCell;
            }

            /// <summary>
            /// Resolves a resource the way XAML lookup would: the first parent in parentValues
            /// whose Resources hold the key wins, then application resources. A key found nowhere
            /// makes the indexer throw KeyNotFoundException.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (object parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value))
                    {
                        return value;
                    }
                }

                return Application.Current.Resources[key];
            }
        }
    }
}
