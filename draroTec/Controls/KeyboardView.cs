using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// Holds the page's bottom buttons. On a phone its platform part lifts them above the soft
    /// keyboard; in shared code it is a plain content holder.
    /// </summary>
    public class KeyboardView : ContentView
    {
    }
}
