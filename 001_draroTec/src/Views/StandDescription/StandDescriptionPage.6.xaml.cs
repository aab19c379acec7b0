using System.Linq;
using draroTec.Resources.Localization;
using draroTec.ViewModel.StandDescription;
using Xamarin.Forms;

namespace draroTec.Views.StandDescription
{
    public partial class StandDescriptionPage : ContentPage
    {
        private sealed partial class ArodCueTemplate
        {
            /// <summary>
            /// Builds the visual tree for one cue entry; each call returns a fresh tree, so
            /// bindings resolve against that entry's binding context.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var root = new StackLayout();

                var separator = new BoxView
                {
                    HeightRequest = 1d,
                    Color = Color.LightGray,
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Hidden for the first entry so the divider only appears between entries, never
                // above the list.
                separator.SetBinding(VisualElement.IsVisibleProperty, nameof(ArodCue.NotFirstElement));
                root.Children.Add(separator);

                var flex = new FlexLayout
                {
                    Wrap = FlexWrap.Wrap,
                    Padding = new Thickness(4),
                    AlignContent = FlexAlignContent.Start,
                    AlignItems = FlexAlignItems.Start
                };

                // If no StandDescriptionPage is among parentValues, page stays null and the
                // binding gets a null source, so tapping runs no command.
                var page = parentValues?.OfType<StandDescriptionPage>().FirstOrDefault();
                var tap = new TapGestureRecognizer();
                // The command lives on the list view's binding context, not on the cue, so the
                // binding is sourced from CuesListView rather than the entry.
                tap.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.CuesListViewItemSelected", source: page?.CuesListView));
                // "." passes the whole cue as the parameter, which is what the selection command
                // receives.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                flex.GestureRecognizers.Add(tap);

                flex.Children.Add(CreateField(AppResources.SiteNr, nameof(ArodCue.SiteNr)));
                flex.Children.Add(CreateField(AppResources.Measure, nameof(ArodCue.Measure)));
                flex.Children.Add(CreateField(AppResources.Urgency, nameof(ArodCue.Urgency)));
                flex.Children.Add(CreateField(AppResources.CuttingNr, nameof(ArodCue.CuttingNr)));
                flex.Children.Add(CreateField(AppResources.CuttingArea, nameof(ArodCue.CuttingArea)));

                var volumeRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                // VolumeText is rendered as HTML, so markup in it is interpreted rather than shown
                // literally.
                var volumeName = new Label { TextType = TextType.Html };
                volumeName.SetBinding(Label.TextProperty, nameof(ArodCue.VolumeText), BindingMode.OneWay);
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
            /// Label text is fixed; only the value is bound, to valuePath on the entry's binding
            /// context.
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
}
