/*
 * Keeps the Done and Cancel captions as bindable properties, so they can be bound to translated
 * text.
 */
using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// A picker whose Done and Cancel buttons carry the app's translated captions.
    /// </summary>
    public class TranslatedPicker : Picker
    {
        /// <summary>
        /// "OK" stays the caption when nothing sets or binds this property.
        /// </summary>
        public static readonly BindableProperty DoneButtonTextProperty =
            BindableProperty.Create(nameof(DoneButtonText), typeof(string), typeof(TranslatedPicker), "OK");

        /// <summary>
        /// "Cancel" is likewise the caption when the property is left unset.
        /// </summary>
        public static readonly BindableProperty CancelButtonTextProperty =
            BindableProperty.Create(nameof(CancelButtonText), typeof(string), typeof(TranslatedPicker), "Cancel");

        public string DoneButtonText
        {
            get => (string)GetValue(DoneButtonTextProperty);
            set => SetValue(DoneButtonTextProperty, value);
        }

        public string CancelButtonText
        {
            get => (string)GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }
    }
}
