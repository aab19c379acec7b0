using CommunityToolkit.Mvvm.ComponentModel;

namespace draroTec.ViewModel
{
    /// <summary>
    /// Base of the app's view models: property change notification (OnPropertyChanged) and
    /// Broadcast of changed values come from ObservableRecipient.
    /// </summary>
    public class BaseViewModel : ObservableRecipient
    {
    }
}
