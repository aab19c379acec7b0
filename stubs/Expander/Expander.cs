// Stand-in for the Expander view (Xamarin.CommunityToolkit's; Xamarin.Forms 5 has none): a Header that
// toggles a Content on tap, mapped into the default Forms XAML namespace as MapPage.xaml uses it.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2014/forms", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    /// <summary>
    /// Shows Header always and Content only while IsExpanded; a tap on the header toggles IsExpanded.
    /// Content fades in and out with the Expand/Collapse animation length and easing.
    /// </summary>
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View),
            typeof(Expander), propertyChanged: (b, o, n) => ((Expander)b).SetParts());

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View),
            typeof(Expander), propertyChanged: (b, o, n) => ((Expander)b).SetParts());

        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool),
            typeof(Expander), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Expander)b).ShowContent((bool)n));

        private readonly TapGestureRecognizer _headerTap = new TapGestureRecognizer();

        public Expander()
        {
            Spacing = 0;
            _headerTap.Tapped += (s, e) => IsExpanded = !IsExpanded;
        }

        public View Header { get => (View)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
        public uint ExpandAnimationLength { get; set; } = 250;
        public uint CollapseAnimationLength { get; set; } = 250;
        public Easing ExpandAnimationEasing { get; set; } = Easing.Linear;
        public Easing CollapseAnimationEasing { get; set; } = Easing.Linear;

        private void SetParts()
        {
            foreach (var child in Children)
                child.GestureRecognizers.Remove(_headerTap);
            Children.Clear();
            if (Header != null)
            {
                Header.GestureRecognizers.Add(_headerTap);
                Children.Add(Header);
            }
            if (Content != null)
            {
                Content.IsVisible = IsExpanded;
                Children.Add(Content);
            }
        }

        private async void ShowContent(bool expanded)
        {
            var content = Content;
            if (content == null)
                return;
            if (expanded)
            {
                content.Opacity = 0;
                content.IsVisible = true;
                await content.FadeTo(1, ExpandAnimationLength, ExpandAnimationEasing);
            }
            else
            {
                await content.FadeTo(0, CollapseAnimationLength, CollapseAnimationEasing);
                // A tap during the fade may have expanded it again.
                content.IsVisible = IsExpanded;
                content.Opacity = 1;
            }
        }
    }
}
