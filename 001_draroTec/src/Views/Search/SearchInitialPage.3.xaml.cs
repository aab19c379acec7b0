using draroTec.Model.Search;
using Xamarin.Forms;

namespace draroTec.Views.Search
{
    public partial class SearchInitialPage : TabbedPage
    {
        /// <summary>
        /// Builds the row template for the search option list; each row binds to a
        /// SearchSelectItemModel and shows its text with a right arrow.
        /// </summary>
        private DataTemplate CreateSearchItemTemplate()
        {
            // The factory runs once per realized row, so every row gets its own cell, layout,
            // label and image.
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();
                cell.SetBinding(Cell.IsEnabledProperty, nameof(SearchSelectItemModel.IsEnabled));

                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0d, 10d)
                };
                // A null converter from the lookup leaves the colour binding without conversion.
                layout.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding(nameof(SearchSelectItemModel.IsEnabled), converter: GetBoolToColorConverter()));
                // The nullable cast matches the bool? type of the accessibility property, so the
                // value is stored without a type mismatch.
                layout.SetValue(AutomationProperties.IsInAccessibleTreeProperty, (bool?)true);
                layout.SetBinding(AutomationProperties.NameProperty, nameof(SearchSelectItemModel.Text));

                var label = new Label
                {
                    Margin = new Thickness(5d, 0d),
                    VerticalTextAlignment = TextAlignment.Center
                };
                label.SetBinding(Label.TextProperty, nameof(SearchSelectItemModel.Text));
                layout.Children.Add(label);

                var image = new Image
                {
                    HeightRequest = 25d,
                    WidthRequest = 48d,
                    Source = ImageSource.FromFile("right.png"),
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                image.SetValue(AutomationProperties.IsInAccessibleTreeProperty, (bool?)true);
                // The arrow's accessible name comes from ExpandDescription, not the row text, so
                // screen readers announce it separately.
                image.SetBinding(AutomationProperties.NameProperty,
                    new Binding(nameof(SearchSelectItemModel.ExpandDescription), BindingMode.OneWay));
                layout.Children.Add(image);

                cell.View = layout;
                return cell;
            });
        }

        private IValueConverter GetBoolToColorConverter()
        {
            const string key = "BoolToColorConverter";
            // The page's resources are checked first, then the application's, so a page-level
            // converter takes precedence.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as IValueConverter;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }
}
