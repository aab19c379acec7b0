using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace draroTec.Helpers
{
    /// <summary>
    /// Attached to a page, preloads the images it names: each file's source is made once, when the
    /// page is built, and kept for the app's lifetime.
    /// </summary>
    public static class PushHelper
    {
        private static readonly Dictionary<string, ImageSource> Images = new Dictionary<string, ImageSource>();

        public static readonly BindableProperty DataProperty = BindableProperty.CreateAttached("Data", typeof(PushHelperModel),
            typeof(PushHelper), null, propertyChanged: (_, _, model) =>
            {
                foreach (var file in ((PushHelperModel)model)?.Filenames ?? Enumerable.Empty<string>())
                    if (!Images.ContainsKey(file))
                        Images[file] = ImageSource.FromFile(file);
            });

        public static PushHelperModel GetData(BindableObject view) => (PushHelperModel)view.GetValue(DataProperty);

        public static void SetData(BindableObject view, PushHelperModel value) => view.SetValue(DataProperty, value);
    }

    /// <summary>
    /// The image file names a page loads ahead.
    /// </summary>
    public class PushHelperModel
    {
        public IList<string> Filenames { get; set; }
    }
}
