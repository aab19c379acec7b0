using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using HtmlAgilityPack;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draroTec.Model.Identify
{
    /// <summary>
    /// Identify element model.
    /// </summary>
    public class IdentifyElement : INotifyPropertyChanged
    {
        #region Private Fields

        private string _key;
        private string _value;
        private int _order;

        #endregion

        #region Public Properties

        /// <summary>
        /// Identify element key.
        /// </summary>
        public string Key
        {
            get => _key;
            set
            {
                _key = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Identify element value.
        /// </summary>
        public string Value
        {
            // The raw text stays in _value. Links read as "link" and images as empty, so HTML is
            // never shown as plain text.
            get
            {
                if (IsLink)
                    return "link";

                if (IsImage)
                    return "";

                return _value;
            }
            set
            {
                _value = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLink));
                OnPropertyChanged(nameof(IsImage));
                OnPropertyChanged(nameof(IsNotImage));

                // The URLs are derived from the raw value after the flags are announced. When the
                // value matches neither an image nor a link, the previous URLs are kept.
                if (IsImage)
                {
                    // Decoding first turns encoded quotes back into quote characters. For <img
                    // src="x.jpg"> the split gives "<img src=", "x.jpg", ">", so index 1 is the
                    // first quoted attribute value.
                    string[] srcElements = WebUtility.HtmlDecode(_value)?.Split('\"');

                    // With no quote there are fewer than two pieces, and ImageUrl keeps its
                    // earlier value.
                    if (srcElements is {Length: >= 2})
                        ImageUrl = srcElements[1];
                }
                else if (IsLink)
                {
                    HtmlDocument htmlSnippet = new HtmlDocument();
                    htmlSnippet.LoadHtml(_value);
                    HtmlNode node = htmlSnippet.DocumentNode.SelectSingleNode("//a");

                    if (node != null)
                        InfoUrl = htmlSnippet.DocumentNode.SelectSingleNode("//a").Attributes["href"].Value;
                    else
                        InfoUrl = _value;
                }

                OnPropertyChanged(nameof(ImageUrl));
                OnPropertyChanged(nameof(InfoUrl));
            }
        }

        /// <summary>
        /// Identify element order.
        /// </summary>
        public int Order
        {
            get => _order;
            set
            {
                _order = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates if identify element contains image url.
        /// </summary>
        public string ImageUrl { get; set; }

        /// <summary>
        /// Indicates if identify element contains info link to more info.
        /// </summary>
        public string InfoUrl { get; set; }

        /// <summary>
        /// Indicates if value is link.
        /// </summary>
        public bool IsLink => !string.IsNullOrEmpty(_value) && (_value.StartsWith("http") || _value.Contains("a href"));

        /// <summary>
        /// Span decorations suitable for link values.
        /// </summary>
        public TextDecorations ValueSpanDecorations
        {
            get
            {
                if (IsLink)
                    return TextDecorations.Underline;

                return TextDecorations.None;
            }
        }

        /// <summary>
        /// Span text color suitable for link values.
        /// </summary>
        public Color ValueSpanColor
        {
            get
            {
                if (IsLink)
                {
                    return Color.Blue;
                }

                // Links are always blue. Otherwise Android is black in both themes, and iOS is
                // black in light theme and white otherwise. Any other platform uses the "BelmetecBlack"
                // resource.
                if (Application.Current.RequestedTheme == OSAppTheme.Light)
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        return Color.Black;
                    }

                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        return Color.Black;
                    }
                }
                else
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        return Color.Black;
                    }

                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        return Color.White;
                    }
                }

                return (Color) Application.Current.Resources["BelmetecBlack"];
            }
        }

        /// <summary>
        /// Indicates if value is image.
        /// </summary>
        public bool IsImage => !string.IsNullOrEmpty(_value) && _value.StartsWith("<img");

        /// <summary>
        /// Indicates if value is not image.
        /// </summary>
        public bool IsNotImage => !IsImage;

        /// <summary>
        /// Image source for image elements.
        /// </summary>
        public ImageSource ImageSource
        {
            get
            {
                // Returns null when the value is not an image or no URL was extracted. new Uri
                // throws for a relative or malformed URL.
                if (IsImage && !string.IsNullOrEmpty(ImageUrl))
                    return ImageSource.FromUri(Services.ServerSetting.Redirect(new Uri(ImageUrl)));

                return null;
            }
        }

        /// <summary>
        /// Indicates if element is the first element from the group.
        /// </summary>
        public bool NewGroup => _order == -1;

        #endregion

        #region EventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Two elements are equal when their key and raw value match. Order is not compared here.
        /// </summary>
        protected bool Equals(IdentifyElement other)
        {
            return _key == other._key && _value == other._value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((IdentifyElement) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in checked
            // builds.
            unchecked
            {
                int hashCode = _key != null ? _key.GetHashCode() : 0;
                // Order is left out, as Equals leaves it out.
                hashCode = (hashCode * 397) ^ (_value != null ? _value.GetHashCode() : 0);
                return hashCode;
            }
        }

        #endregion
    }
}
