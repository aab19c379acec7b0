/*
 * Shows at most one marker point in each of two Mapsui memory layers, one for identify and one for
 * shown coordinates. Each add method creates its layer and adds it to the map only when no layer
 * of that name is present yet, then swaps in a one-point feature list. The clear methods empty a
 * layer but keep it on the map.
 */
using Mapsui.Layers;
using Mapsui.Styles;
using System.Reflection;                    
using System.Collections.Generic;

namespace draroTec.ViewModel.Map
{
    public class MapIdentifyShowCoordinatesViewModel
    {
        public Mapsui.Layers.MemoryLayer IdentifyLayer;
        public Mapsui.Layers.MemoryLayer ShowCoordinatesLayer;

        public void AddIdentifyPoint(Mapsui.MPoint point)
        { 
            if (!App.Locator.Map.IsLayerOnMap("identify")) // Create a new layer when it is not yet on the map
            {  
                 // The symbol style is created only with the layer, so repeated calls reuse it.
                 IdentifyLayer = new MemoryLayer { Style = new ImageStyle { Image = "embedded://draroTec.Resources.identifySmall.png" } };
                IdentifyLayer.Name = "identify";
                App.Locator.Map.MapControl.Map.Layers.Add(IdentifyLayer);  
            }

            Mapsui.Layers.PointFeature identifyPointFeature = new Mapsui.Layers.PointFeature(point);
            List<Mapsui.Layers.PointFeature> identifyPointList = new List<PointFeature>() { identifyPointFeature };

            // Replacing the list rather than appending to it keeps a single marker at the latest
            // point.
            IdentifyLayer.Features = identifyPointList;
        }

        public void ClearCoordinatesLayer()
        {
            // Null until AddShowCoordinatesPoint first runs, so clearing before then does nothing.
            if (ShowCoordinatesLayer != null)
            {
                ShowCoordinatesLayer.Features = new List<Mapsui.Layers.PointFeature>();
            }
        }

        public void ClearIdentifyLayer()
        {
            if (IdentifyLayer != null)
            {
                IdentifyLayer.Features = new List<Mapsui.Layers.PointFeature>();
                App.Locator.Map.MapControl.RefreshGraphics();
            }
        }

        public void AddShowCoordinatesPoint(Mapsui.MPoint point)
        {
            if (!App.Locator.Map.IsLayerOnMap("showCoordinates")) // Create a new layer when it is not yet on the map
            {
                // SymbolScale 0.1 draws the image at a tenth of its size.
                ShowCoordinatesLayer = new MemoryLayer { Style = new ImageStyle { Image = "embedded://draroTec.Resources.nav.png", SymbolScale = 0.1 } };
             
                ShowCoordinatesLayer.Name = "showCoordinates";
                App.Locator.Map.MapControl.Map.Layers.Add(ShowCoordinatesLayer);
            }

            Mapsui.Layers.PointFeature showCoordinatesPointFeature = new Mapsui.Layers.PointFeature(point);
            List<Mapsui.Layers.PointFeature> showCoordinatesPointList = new List<PointFeature>() { showCoordinatesPointFeature };
          
            // The refresh below redraws the map so the moved marker appears at once.
            ShowCoordinatesLayer.Features = showCoordinatesPointList;
            App.Locator.Map.MapControl.RefreshGraphics();
        }
    }
}
