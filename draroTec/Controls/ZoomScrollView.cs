using System;
using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// A scroll view whose content is zoomed by pinching, between its own size and five times it.
    /// </summary>
    public class ZoomScrollView : ScrollView
    {
        public ZoomScrollView()
        {
            Orientation = ScrollOrientation.Both;
            var pinch = new PinchGestureRecognizer();
            // Each update carries the scale change since the previous one.
            pinch.PinchUpdated += (_, e) =>
            {
                if (Content != null && e.Status == GestureStatus.Running)
                    Content.Scale = Math.Max(1, Math.Min(5, Content.Scale * e.Scale));
            };
            GestureRecognizers.Add(pinch);
        }
    }
}
