using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using draroTec.Model.BelmetecMaps;
using draroTec.Services.BelmetecMaps;
using Mapsui.ArcGIS.DynamicProvider;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace draroTec.Views.BelmetecMaps
{
    /// <summary>
    /// One layer of a full legend: a header with the layer's name that expands to its symbols.
    /// On the tourist map the header also has a switch that shows or hides the layer on the map.
    /// Expanded groups are listed in the item's ExpandedGroups, so a rebuilt page opens them again.
    /// </summary>
    public class LegendGroup : Expander
    {
        public int LayerId { get; }

        public LegendGroup(ArcGISLegendResponseLayer layer, BelmetecMapItem item)
        {
            LayerId = layer.layerId;
            var header = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5 };
            header.Children.Add(new Label { Text = layer.layerName, FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand, VerticalOptions = LayoutOptions.Center });
            var mapLayer = item.Capabilities.layers.FirstOrDefault(x => x.id == layer.layerId);
            if (item.BelmetecMapType == BelmetecMapTypes.Tourist && mapLayer != null)
            {
                var visibility = new Switch { IsToggled = mapLayer.defaultVisibility };
                // The map's provider shows the layers with defaultVisibility, so it is rebuilt.
                visibility.Toggled += (sender, args) =>
                {
                    mapLayer.defaultVisibility = args.Value;
                    Ioc.Default.GetService<IBelmetecMapsService>().SetBelmetecMap(item);
                };
                header.Children.Add(visibility);
            }

            var symbols = new StackLayout { Padding = new Thickness(15, 0, 0, 5) };
            foreach (var info in layer.legend)
            {
                var image = Convert.FromBase64String(info.imageData);
                var row = new StackLayout { Orientation = StackOrientation.Horizontal };
                row.Children.Add(new Image { Source = ImageSource.FromStream(() => new MemoryStream(image)), WidthRequest = 20, HeightRequest = 20 });
                row.Children.Add(new Label { Text = info.label, VerticalOptions = LayoutOptions.Center });
                symbols.Children.Add(row);
            }

            Header = header;
            Content = symbols;
            IsExpanded = item.ExpandedGroups.Any(x => x.LayerId == LayerId);
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != nameof(IsExpanded))
                    return;
                foreach (var group in item.ExpandedGroups.Where(x => x.LayerId == LayerId).ToList())
                    item.ExpandedGroups.Remove(group);
                if (IsExpanded)
                    item.ExpandedGroups.Add(this);
            };
        }
    }
}
