using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// A button that fades while disabled, so a search or show button that cannot run yet looks it.
    /// </summary>
    public class DisablingButton : Button
    {
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsEnabledProperty.PropertyName)
                Opacity = IsEnabled ? 1 : 0.5;
        }
    }
}
