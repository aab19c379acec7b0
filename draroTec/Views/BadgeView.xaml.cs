/*
 * Shows a badge made of a label over a coloured circle, both declared in XAML. Three bindable
 * properties carry the text (default "0"), the text colour (default white) and the circle colour
 * (default red). Each property's change callback copies the new value straight onto BadgeLabel or
 * BadgeCircle.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace draroTec.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BadgeView : Grid
	{
		/// <summary>
		/// These CLR wrappers are read-only, so values are set through SetValue or bindings on the
		/// static properties.
		/// </summary>
		public string Text => (string)GetValue(TextProperty);

		public Color TextColor => (Color)GetValue(TextColorProperty);

		public Color BadgeColor => (Color)GetValue(BadgeColorProperty);

        public static BindableProperty TextProperty =
		BindableProperty.Create(nameof(Text), typeof(string), typeof(BadgeView), "0", BindingMode.TwoWay, null,
			(bindable, oldVal, newVal) =>
			{
				var badgeView = (BadgeView)bindable;
				badgeView.BadgeLabel.Text = (string)newVal;
			});

		public static BindableProperty TextColorProperty =
		BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(BadgeView), Color.White, BindingMode.TwoWay, null,
			(bindable, oldVal, newVal) =>
			{
				var badgeView = (BadgeView)bindable;
				badgeView.BadgeLabel.TextColor = (Color)newVal;
			});

		public static BindableProperty BadgeColorProperty =
		BindableProperty.Create(nameof(BadgeColor), typeof(Color), typeof(BadgeView), Color.Red, BindingMode.TwoWay, null,
			(bindable, oldVal, newVal) =>
			{
				var badgeView = (BadgeView)bindable;
				badgeView.BadgeCircle.Color = (Color)newVal;
			});

        public BadgeView()
		{
			InitializeComponent();

			// Change callbacks do not run for default values, so without these lines the label and
			// circle would keep whatever the XAML gave them until a value changed.
			BadgeLabel.Text = Text;
			BadgeLabel.TextColor = TextColor;
			BadgeCircle.Color = BadgeColor;
		}
	}
}
