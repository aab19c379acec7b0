/*
 * Builds a four-tab search page in code and keeps its coordinate forms in step with the shared
 * view model App.Locator.SearchInitial. InitializeComponent creates the tabs and stores in fields
 * the controls that the handlers need. The constructor then makes that view model the
 * BindingContext, so every tab's bindings resolve against it. The selected tab survives a round
 * trip through the static App.SearchPageIndex, written on disappearing and read on appearing. On
 * the coordinates tab, radio, focus and text handlers write CoordinatesModel.SearchType, enable
 * one input grid and grey the others, filter typed characters and recompute
 * SearchCoordinatesButtonEnabled.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using draroTec.Model.Search;
using draroTec.Behaviors;
using draroTec.Controls;
using draroTec.Resources.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search 
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SearchInitialPage : TabbedPage
	{
		/// <summary>
		/// The order of steps matters: the visual tree and control fields must exist before the
		/// grids are toggled, and the view model is prepared before it becomes the BindingContext.
		/// </summary>
		public SearchInitialPage ( bool isOffline ) 
		{
			// Creates the four tabs and fills the control fields; SetGridEnabled below
			// dereferences all three grid fields and would fail if this had not run first.
			InitializeComponent ();

			// Passes this page's Navigation to the shared view model, so the view model can push
			// pages from this page.
			App.Locator.SearchInitial.Navigation = Navigation;
			// The select list and number list are filled before the BindingContext is assigned, so
			// the bindings already see them when they are first applied.
			App.Locator.SearchInitial.SetSearchSelectList ( isOffline );
			App.Locator.SearchInitial.SetSearchNumberList ();
			BindingContext = App.Locator.SearchInitial;
			// Starts with the WGS grid active and the PUWG92 and DMS grids disabled and greyed,
			// matching the IsEnabled = false set on Grid92 and GridDMS when they are built.
			SetGridEnabled ( GridWGS );
		}
		
		/// <summary>
		/// Restores the tab saved by OnDisappearing before restyling the coordinate forms from the
		/// model's current SearchType.
		/// </summary>
		protected override void OnAppearing ( ) 
		{
			// The index must lie in 0..3 because four tabs are added; Children indexing fails on
			// any other value.
			CurrentPage = Children [App.SearchPageIndex];
			SetAppearanceAccordingToSearchType ();
			base.OnAppearing ();
		}

		/// <summary>
		/// Re-applies the radio choice, clears the other systems' entries and sets the fonts for
		/// whichever form, combined or separate axes, the stored SearchType names. The DMS case
		/// sets no fonts; its entries keep the styling from SetGridFontAttribute and
		/// EntryDegrees_TextChanged.
		/// </summary>
		private void SetAppearanceAccordingToSearchType ( )
		{
			switch ( App.Locator.SearchInitial.CoordinatesModel.SearchType )
			{
				case SearchTypes.WGS84:
					RadioWGS.IsChecked = true;
					// Checking the radio sets the combined type, so the saved one is put back.
					App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.WGS84;
					ClearDMSEntries ();
					ClearPUWG92Entries ();
					SetEntryFontItalic ( EntryNE );
					SetEntryFontNormal ( EntryN );
					SetEntryFontNormal ( EntryE );
					break;
				case SearchTypes.WGS84Both:
					// No reset is needed here: the WGS radio handler writes WGS84Both, which is
					// already the stored value.
					RadioWGS.IsChecked = true;
					ClearDMSEntries ();
					ClearPUWG92Entries ();
					SetEntryFontNormal ( EntryNE );
					SetEntryFontItalic ( EntryN );
					SetEntryFontItalic ( EntryE );
					break;
				case SearchTypes.PUWG92:
					Radio92.IsChecked = true;
					// Checking Radio92 makes its handler write PUWG92Both, so the saved
					// separate-axes type is written back.
					App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92;
					ClearDMSEntries ();
					ClearWGSEntries ();
					SetEntryFontItalic ( EntryXY );
					SetEntryFontNormal ( EntryX );
					SetEntryFontNormal ( EntryY );
					break;
				case SearchTypes.PUWG92Both:
					Radio92.IsChecked = true;
					ClearDMSEntries ();
					ClearWGSEntries ();
					SetEntryFontNormal ( EntryXY );
					SetEntryFontItalic ( EntryX );
					SetEntryFontItalic ( EntryY );
					break;
				case SearchTypes.DMS:
					RadioDMS.IsChecked = true;
					ClearPUWG92Entries ();
					ClearWGSEntries ();
					break;
			}
		}

		/// <summary>
		/// Marks an entry as the inactive form: italic text plus the "Disabled" colour. The
		/// resource must be an OnPlatform&lt;Color&gt;; its implicit conversion then yields the
		/// colour for the running platform.
		/// </summary>
		private void SetEntryFontItalic ( Entry entry ) 
		{
			entry.FontAttributes = FontAttributes.Italic;
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Disabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Disabled" ];
		}

		/// <summary>
		/// Marks an entry as the active form: upright text and the "Enabled" colour.
		/// </summary>
		private void SetEntryFontNormal ( Entry entry ) 
		{
			entry.FontAttributes = FontAttributes.None;
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
		}

		/// <summary>
		/// Italic but in the "Enabled" colour. It is used for empty DMS entries and for the entries
		/// of a grid that has just been enabled, so they read as usable while still unfilled.
		/// </summary>
		private void SetEntryFontItalicNormal ( Entry entry ) 
		{
			entry.FontAttributes = FontAttributes.Italic;
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
		}

		protected override void OnDisappearing ( ) 
		{
			// Stores the visible tab's position in the static App.SearchPageIndex; OnAppearing
			// reads it to reopen the same tab.
			var currentPageIndex = Children.IndexOf ( CurrentPage );
			App.SearchPageIndex = currentPageIndex;
			base.OnDisappearing ();
		}


		/// <summary>
		/// These fields keep the controls that the page's event handlers read or toggle;
		/// everything else on the page is held only by the visual tree.
		/// </summary>
		private Label LabelNoOfParcel;
		private DisablingButton ButtonSearchParcels;
		private RadioButton RadioWGS;
		/// <summary>
		/// GridWGS, Grid92 and GridDMS are switched as a set by SetGridEnabled, which leaves
		/// exactly one of them enabled.
		/// </summary>
		private Grid GridWGS;
		private Entry EntryNE;
		private Entry EntryN;
		private Entry EntryE;
		private RadioButton Radio92;
		private Grid Grid92;
		private Entry EntryXY;
		private Entry EntryX;
		private Entry EntryY;
		private RadioButton RadioDMS;
		private Grid GridDMS;
		private Entry EntryDegreesN;
		private Entry EntryMinutesN;
		private Entry EntrySecondsN;
		private Entry EntryDegreesE;
		private Entry EntryMinutesE;
		private Entry EntrySecondsE;

		/// <summary>
		/// Builds the whole page in code. The order of the Children.Add calls fixes the tab indices
		/// 0 to 3 that App.SearchPageIndex refers to, so reordering them changes which tab is
		/// restored.
		/// </summary>
		private void InitializeComponent()
		{
			AutomationProperties.SetIsInAccessibleTree(this, true);
			AutomationProperties.SetName(this, AppResources.SearchPage);
			NavigationPage.SetTitleView(this, new Label
			{
				Text = AppResources.Search,
				Style = (Style)GetStaticResource("TitleStyle")
			});

			this.Children.Add(this.CreateForestAddressesPage());
			this.Children.Add(this.CreateParcelsPage());
			this.Children.Add(this.CreateAddressesPage());
			this.Children.Add(this.CreateCoordinatesPage());
		}

		/// <summary>
		/// Reads straight from the application dictionary, whose indexer throws on a missing key.
		/// GetBoolToColorConverter differs: it returns null in that case.
		/// </summary>
		private static object GetStaticResource(string key) => Application.Current.Resources[key];

		/// <summary>
		/// The first tab is a header over a list bound to SearchSelectList. A selection is
		/// forwarded to the view model's ListViewItemSelected command through
		/// EventToCommandBehavior rather than a code-behind handler.
		/// </summary>
		private ContentPage CreateForestAddressesPage()
		{
			// RecycleElement reuses cells while scrolling, so each cell must get all its state
			// from bindings in CreateSearchItemTemplate and none from per-item code.
			var listView = new ListView(ListViewCachingStrategy.RecycleElement) { HasUnevenRows = true };
			listView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "SearchSelectList");
			AutomationProperties.SetIsInAccessibleTree(listView, false);
			AutomationProperties.SetName(listView, AppResources.SearchSelectList);

			var itemSelectedBehavior = new EventToCommandBehavior { EventName = "ItemSelected" };
			itemSelectedBehavior.SetBinding(EventToCommandBehavior.CommandProperty, "ListViewItemSelected");
			listView.Behaviors.Add(itemSelectedBehavior);

			listView.ItemTemplate = CreateSearchItemTemplate();

			var content = new StackLayout { Spacing = 0 };
			content.Children.Add(new Label
			{
				Text = AppResources.SearchInForests,
				Margin = new Thickness(5, 10),
				FontAttributes = FontAttributes.Bold
			});
			content.Children.Add(CreateSeparator());
			content.Children.Add(listView);

			return new ContentPage
			{
				IconImageSource = "forestAddresses.png",
				Title = AppResources.ForestAddresses,
				Content = content
			};
		}

		/// <summary>
		/// The parcels tab offers an identifier entry plus four administrative-unit rows and a
		/// number entry. It is shown only while IsNotOffline; otherwise the offline message appears
		/// in its place.
		/// </summary>
		private ContentPage CreateParcelsPage()
		{
			var infoText = new FormattedString();
			infoText.Spans.Add(new Span { Text = AppResources.ParcelInfo1 });
			infoText.Spans.Add(new Span { Text = " " });
			infoText.Spans.Add(CreateLinkSpan(AppResources.ParcelInfo2, "http://uldk.dzialkikatastralne.pl/"));
			infoText.Spans.Add(new Span { Text = ".\n" });
			infoText.Spans.Add(new Span { Text = AppResources.TypeIdenOfParcel });

			var identEntry = new Entry
			{
				Margin = new Thickness(5, 0, 5, 15),
				Placeholder = AppResources.TypeIdenOfParcel
			};
			// Entry.Text binds two-way by default, so typing updates ParcelIdent in the view
			// model.
			identEntry.SetBinding(Entry.TextProperty, "ParcelIdent");
			// Entry_TextChanged reacts to each keystroke in the identifier entry.
			identEntry.TextChanged += this.Entry_TextChanged;

			this.LabelNoOfParcel = new Label { Text = AppResources.NoOfParcel };

			var numberEntry = new Entry
			{
				Margin = new Thickness(5, 0, 5, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Placeholder = AppResources.TypeNoOfParcel
			};
			numberEntry.SetBinding(Entry.TextProperty, "ParcelNumber");
			// Completed fires on the return key and copies the number into ParcelNumber, in
			// addition to the binding on the same property.
			numberEntry.Completed += this.Entry_Completed;

			var numberLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
			// The number row is enabled, and its background coloured through BoolToColorConverter,
			// from the single NumberIsEnabled flag.
			numberLayout.SetBinding(VisualElement.IsEnabledProperty, "NumberIsEnabled");
			numberLayout.SetBinding(
				VisualElement.BackgroundColorProperty,
				new Binding("NumberIsEnabled", converter: (IValueConverter)GetStaticResource("BoolToColorConverter")));
			numberLayout.Children.Add(this.LabelNoOfParcel);
			numberLayout.Children.Add(numberEntry);

			var form = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand };
			form.Children.Add(new Label { LineHeight = 1.5, FormattedText = infoText });
			form.Children.Add(identEntry);
			form.Children.Add(new Label { Text = AppResources.OrSelect });
			form.Children.Add(CreateSeparator());
			// Only the first unit row passes false, so it is always tappable; the county,
			// municipality and community rows follow their own IsEnabled flags.
			form.Children.Add(CreateUnitSelector("Province", "ProvinceCommand", AppResources.ExpandProvince, false));
			form.Children.Add(CreateSeparator());
			form.Children.Add(CreateUnitSelector("County", "CountyCommand", AppResources.ExpandCounty, true));
			form.Children.Add(CreateSeparator());
			form.Children.Add(CreateUnitSelector("Municipality", "MunicipalityCommand", AppResources.ExpandMunicipality, true));
			form.Children.Add(CreateSeparator());
			form.Children.Add(CreateUnitSelector("Community", "CommunityCommand", AppResources.ExpandCommunity, true));
			form.Children.Add(CreateSeparator());
			form.Children.Add(numberLayout);

			var onlineLayout = new StackLayout();
			onlineLayout.SetBinding(VisualElement.IsVisibleProperty, "IsNotOffline");
			onlineLayout.Children.Add(new ScrollView { Content = form });

			// The parcel search button's visibility is bound to IsNotOffline, while its enabled
			// state is bound to SearchButtonVisible, which Entry_TextChanged sets.
			this.ButtonSearchParcels = CreateSearchButton("SearchClicked", "SearchButtonVisible", AppResources.SearchParcels);
			this.ButtonSearchParcels.SetBinding(VisualElement.IsVisibleProperty, "IsNotOffline");

			var content = new StackLayout();
			content.Children.Add(CreateOfflineMessage(AppResources.ParcelsMessage));
			content.Children.Add(onlineLayout);
			content.Children.Add(this.ButtonSearchParcels);

			return new ContentPage
			{
				IconImageSource = "parcels.png",
				Title = AppResources.Parcels,
				Content = content
			};
		}

		/// <summary>
		/// The addresses tab follows the same online/offline split as the parcels tab. It adds a
		/// spinner and a no-results label, both driven by view model flags.
		/// </summary>
		private ContentPage CreateAddressesPage()
		{
			var infoText = new FormattedString();
			infoText.Spans.Add(new Span { Text = AppResources.AddressInfo1 });
			infoText.Spans.Add(new Span { Text = " " });
			infoText.Spans.Add(CreateLinkSpan(AppResources.AddressInfo2, "http://services.gugik.gov.pl/uug/"));
			infoText.Spans.Add(new Span { Text = ".\n" });
			infoText.Spans.Add(new Span { Text = AppResources.AddressInstructions1, FontAttributes = FontAttributes.Bold });
			infoText.Spans.Add(new Span { Text = "\n" });
			infoText.Spans.Add(new Span { Text = AppResources.AddressInstructions2 });

			var addressEntry = new Entry
			{
				Margin = new Thickness(5, 0, 5, 15),
				Placeholder = AppResources.AddressSearch
			};
			addressEntry.SetBinding(Entry.TextProperty, "Address");
			// AddressEntry_TextChanged reacts to each change of the address text.
			addressEntry.TextChanged += this.AddressEntry_TextChanged;
			AutomationProperties.SetIsInAccessibleTree(addressEntry, true);
			AutomationProperties.SetName(addressEntry, AppResources.AddressSearch);

			var searchingIndicator = new ActivityIndicator
			{
				WidthRequest = 60,
				VerticalOptions = LayoutOptions.Center
			};
			// Visibility and running state share AddressSearchingRunning, so the indicator
			// disappears as soon as it stops.
			searchingIndicator.SetBinding(VisualElement.IsVisibleProperty, "AddressSearchingRunning");
			searchingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "AddressSearchingRunning");

			var noAddressesLabel = new Label { Text = AppResources.NoAddressesFound };
			noAddressesLabel.SetBinding(VisualElement.IsVisibleProperty, "NoAddressesFound");

			var onlineLayout = new StackLayout();
			onlineLayout.SetBinding(VisualElement.IsVisibleProperty, "IsNotOffline");
			onlineLayout.Children.Add(new Label { LineHeight = 1.5, FormattedText = infoText });
			onlineLayout.Children.Add(addressEntry);
			onlineLayout.Children.Add(searchingIndicator);
			onlineLayout.Children.Add(noAddressesLabel);

			var searchButton = CreateSearchButton("SearchAddressClicked", "SearchAddressButtonEnabled", AppResources.SearchAddresses);
			searchButton.SetBinding(VisualElement.IsVisibleProperty, "IsNotOffline");

			var content = new StackLayout();
			content.Children.Add(CreateOfflineMessage(AppResources.SearchAddressInternetConnectionRequired));
			content.Children.Add(onlineLayout);
			content.Children.Add(searchButton);

			return new ContentPage
			{
				IconImageSource = "addresses.png",
				Title = AppResources.Addresses,
				Content = content
			};
		}

		/// <summary>
		/// The coordinates tab stacks the three system frames; they share one search button, whose
		/// enabled state every coordinate handler recomputes.
		/// </summary>
		private ContentPage CreateCoordinatesPage()
		{
			var content = new StackLayout();
			content.Children.Add(this.CreateWgsFrame());
			content.Children.Add(this.CreatePuwgFrame());
			content.Children.Add(this.CreateDmsFrame());
			content.Children.Add(CreateSearchButton("SearchCoordinatesClicked", "SearchCoordinatesButtonEnabled", AppResources.SearchCoordinates));

			return new ContentPage
			{
				IconImageSource = "points.png",
				Title = AppResources.Coordinates,
				Content = new ScrollView { Content = content }
			};
		}

		/// <summary>
		/// WGS input comes in two forms in one grid: a combined entry in row 0 and separate N and E
		/// entries in row 1. Focusing either form records which one is in use.
		/// </summary>
		private Frame CreateWgsFrame()
		{
			this.RadioWGS = CreateSystemRadio();
			this.RadioWGS.Content = string.Empty;
			this.RadioWGS.CheckedChanged += this.RadioWGS_OnCheckedChanged;

			this.EntryNE = new Entry { Placeholder = AppResources.TypeNE };
			this.EntryNE.SetBinding(Entry.TextProperty, "CoordinatesModel.NE");
			// The combined NE entry and the separate N and E entries use different handlers: the
			// combined one also accepts a comma and a space, and focusing a form selects it.
			this.EntryNE.TextChanged += this.NEEntryBoth_TextChanged;
			this.EntryNE.Focused += this.EntryNEBoth_OnFocused;

			this.EntryN = CreateAxisEntry(AppResources.TypeN, "CoordinatesModel.N");
			// N and E share the stricter handler, which accepts only digits, minus and point.
			this.EntryN.TextChanged += this.EntryNE_TextChanged;
			this.EntryN.Focused += this.EntryNE_OnFocused;

			this.EntryE = CreateAxisEntry(AppResources.TypeE, "CoordinatesModel.E");
			this.EntryE.TextChanged += this.EntryNE_TextChanged;
			this.EntryE.Focused += this.EntryNE_OnFocused;

			this.GridWGS = CreateTwoAxisGrid();
			this.GridWGS.Children.Add(CreateBothAxesCell(this.EntryNE));
			this.GridWGS.Children.Add(CreateCoordinateCell(0, 1, "N:", this.EntryN, null));
			this.GridWGS.Children.Add(CreateCoordinateCell(1, 1, "E:", this.EntryE, null));

			var layout = new StackLayout();
			layout.Children.Add(CreateSystemSelector(this.RadioWGS, AppResources.WGSCoordinateSystem));
			layout.Children.Add(this.GridWGS);

			return new Frame
			{
				Padding = new Thickness(5),
				CornerRadius = 10f,
				Margin = new Thickness(0, 10, 0, 0),
				Content = layout
			};
		}

		/// <summary>
		/// Mirrors CreateWgsFrame for PUWG92, with a combined XY entry and separate X and Y
		/// entries. It starts disabled because the constructor activates the WGS grid.
		/// </summary>
		private Frame CreatePuwgFrame()
		{
			this.Radio92 = CreateSystemRadio();
			this.Radio92.CheckedChanged += this.Radio92_OnCheckedChanged;

			this.EntryXY = new Entry { Placeholder = AppResources.TypeXY };
			this.EntryXY.SetBinding(Entry.TextProperty, "CoordinatesModel.XY");
			this.EntryXY.TextChanged += this.EntryXYBoth_TextChanged;
			this.EntryXY.Focused += this.EntryXYBoth_OnFocused;

			this.EntryX = CreateAxisEntry(AppResources.TypeX, "CoordinatesModel.X");
			this.EntryX.TextChanged += this.EntryXY_TextChanged;
			this.EntryX.Focused += this.EntryXY_OnFocused;

			this.EntryY = CreateAxisEntry(AppResources.TypeY, "CoordinatesModel.Y");
			this.EntryY.TextChanged += this.EntryXY_TextChanged;
			this.EntryY.Focused += this.EntryXY_OnFocused;

			this.Grid92 = CreateTwoAxisGrid();
			this.Grid92.IsEnabled = false;
			this.Grid92.Children.Add(CreateBothAxesCell(this.EntryXY));
			this.Grid92.Children.Add(CreateCoordinateCell(0, 1, "X:", this.EntryX, null));
			this.Grid92.Children.Add(CreateCoordinateCell(1, 1, "Y:", this.EntryY, null));

			var layout = new StackLayout();
			layout.Children.Add(CreateSystemSelector(this.Radio92, AppResources.PUWGCoordinateSystem));
			layout.Children.Add(this.Grid92);

			return new Frame
			{
				Padding = new Thickness(5),
				CornerRadius = 10f,
				Content = layout
			};
		}

		/// <summary>
		/// The DMS grid holds three columns (degrees, minutes, seconds) and two rows (N, E). The
		/// first column of each row carries the row caption, and each cell is followed by its unit
		/// mark.
		/// </summary>
		private Frame CreateDmsFrame()
		{
			this.RadioDMS = CreateSystemRadio();
			this.RadioDMS.CheckedChanged += this.RadioDMS_OnCheckedChanged;

			this.EntryDegreesN = this.CreateDmsEntry("00", "CoordinatesModel.DegreesN", 2);
			// Only the two-digit degree and minute entries get a fixed width; the seconds entries
			// keep their natural width.
			this.EntryDegreesN.WidthRequest = 48;
			this.EntryMinutesN = this.CreateDmsEntry("00", "CoordinatesModel.MinutesN", 2);
			this.EntryMinutesN.WidthRequest = 48;
			this.EntrySecondsN = this.CreateDmsEntry("00.00", "CoordinatesModel.SecondsN", 5);
			this.EntryDegreesE = this.CreateDmsEntry("00", "CoordinatesModel.DegreesE", 2);
			this.EntryDegreesE.WidthRequest = 48;
			this.EntryMinutesE = this.CreateDmsEntry("00", "CoordinatesModel.MinutesE", 2);
			this.EntryMinutesE.WidthRequest = 48;
			this.EntrySecondsE = this.CreateDmsEntry("00.00", "CoordinatesModel.SecondsE", 5);

			this.GridDMS = new Grid { IsEnabled = false };
			this.GridDMS.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			this.GridDMS.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			this.GridDMS.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			this.GridDMS.RowDefinitions.Add(new RowDefinition());
			this.GridDMS.RowDefinitions.Add(new RowDefinition());
			this.GridDMS.Children.Add(CreateCoordinateCell(0, 0, "N:", this.EntryDegreesN, "°"));
			this.GridDMS.Children.Add(CreateCoordinateCell(1, 0, null, this.EntryMinutesN, "'"));
			this.GridDMS.Children.Add(CreateCoordinateCell(2, 0, null, this.EntrySecondsN, "''"));
			this.GridDMS.Children.Add(CreateCoordinateCell(0, 1, "E:", this.EntryDegreesE, "°"));
			this.GridDMS.Children.Add(CreateCoordinateCell(1, 1, null, this.EntryMinutesE, "'"));
			this.GridDMS.Children.Add(CreateCoordinateCell(2, 1, null, this.EntrySecondsE, "''"));

			var layout = new StackLayout();
			layout.Children.Add(CreateSystemSelector(this.RadioDMS, AppResources.Degrees));
			layout.Children.Add(this.GridDMS);

			return new Frame
			{
				Padding = new Thickness(5),
				CornerRadius = 10f,
				Content = layout
			};
		}

		/// <summary>
		/// All six DMS entries share EntryDegrees_TextChanged. MaxLength caps the input at 2
		/// characters for degrees and minutes and 5 for seconds, enough for e.g. "12.34".
		/// </summary>
		private Entry CreateDmsEntry(string placeholder, string path, int maxLength)
		{
			var entry = new Entry
			{
				HeightRequest = 48,
				Placeholder = placeholder,
				MaxLength = maxLength
			};
			entry.SetBinding(Entry.TextProperty, path);
			entry.TextChanged += this.EntryDegrees_TextChanged;
			return entry;
		}

		private static BoxView CreateSeparator() => new BoxView { HeightRequest = 1, Opacity = 0.5 };

		/// <summary>
		/// Styles a span as a link; tapping it passes the url as CommandParameter to the view
		/// model's OpenLink command.
		/// </summary>
		private static Span CreateLinkSpan(string text, string url)
		{
			var span = new Span
			{
				Text = text,
				TextColor = Color.Blue,
				TextDecorations = TextDecorations.Underline
			};
			var tap = new TapGestureRecognizer { CommandParameter = url };
			tap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenLink");
			span.GestureRecognizers.Add(tap);
			return span;
		}

		/// <summary>
		/// Shown only while IsOffline is true; it pairs with the online layouts bound to
		/// IsNotOffline, so only one of the two is visible at a time.
		/// </summary>
		private static StackLayout CreateOfflineMessage(string text)
		{
			var layout = new StackLayout();
			layout.SetBinding(VisualElement.IsVisibleProperty, "IsOffline");
			layout.Children.Add(new Label
			{
				Text = text,
				Margin = new Thickness(20),
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
			});
			return layout;
		}

		/// <summary>
		/// EndAndExpand pushes the button to the bottom of its StackLayout. Both its command and
		/// its enabled state come from view model properties named by the caller.
		/// </summary>
		private static DisablingButton CreateSearchButton(string commandPath, string enabledPath, string automationName)
		{
			var button = new DisablingButton
			{
				Text = AppResources.Search,
				VerticalOptions = LayoutOptions.EndAndExpand
			};
			button.SetBinding(Button.CommandProperty, commandPath);
			button.SetBinding(VisualElement.IsEnabledProperty, enabledPath);
			AutomationProperties.SetIsInAccessibleTree(button, true);
			AutomationProperties.SetName(button, automationName);
			return button;
		}

		/// <summary>
		/// unitPath is a prefix for three binding paths. For example, "County" binds
		/// "County.IsEnabled", "County.Title" and "County.Text". A tap anywhere on the row runs the
		/// command at commandPath.
		/// </summary>
		private static StackLayout CreateUnitSelector(string unitPath, string commandPath, string expandName, bool bindEnabled)
		{
			var layout = new StackLayout { HeightRequest = 40 };
			// When bindEnabled is false the row stays enabled and keeps its default background.
			if (bindEnabled)
			{
				layout.SetBinding(VisualElement.IsEnabledProperty, unitPath + ".IsEnabled");
				layout.SetBinding(
					VisualElement.BackgroundColorProperty,
					new Binding(unitPath + ".IsEnabled", converter: (IValueConverter)GetStaticResource("BoolToColorConverter")));
			}

			var tap = new TapGestureRecognizer();
			tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
			layout.GestureRecognizers.Add(tap);

			var grid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			var titleLabel = new Label
			{
				VerticalTextAlignment = TextAlignment.Center,
				Margin = new Thickness(10, 0, 0, 0)
			};
			titleLabel.SetBinding(Label.TextProperty, unitPath + ".Title");
			Grid.SetColumn(titleLabel, 0);
			grid.Children.Add(titleLabel);

			var valueLabel = new Label
			{
				FontAttributes = FontAttributes.Bold,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.End,
				Margin = new Thickness(0, 0, 10, 0)
			};
			valueLabel.SetBinding(Label.TextProperty, unitPath + ".Text");
			Grid.SetColumn(valueLabel, 1);
			grid.Children.Add(valueLabel);

			var expandImage = new Image
			{
				Source = "right.png",
				HeightRequest = 25,
				WidthRequest = 48
			};
			AutomationProperties.SetIsInAccessibleTree(expandImage, true);
			AutomationProperties.SetName(expandImage, expandName);
			Grid.SetColumn(expandImage, 2);
			grid.Children.Add(expandImage);

			layout.Children.Add(grid);
			return layout;
		}

		/// <summary>
		/// All three radios share the group name "systems", so checking one unchecks the other two,
		/// and each change raises CheckedChanged on the radio concerned.
		/// </summary>
		private static RadioButton CreateSystemRadio() => new RadioButton
		{
			HeightRequest = 48,
			WidthRequest = 48,
			GroupName = "systems"
		};

		private static StackLayout CreateSystemSelector(RadioButton radio, string caption)
		{
			var layout = new StackLayout { Orientation = StackOrientation.Horizontal };
			layout.Children.Add(radio);
			layout.Children.Add(new Label { Text = caption });
			return layout;
		}

		/// <summary>
		/// A ColumnDefinition defaults to one star, so both columns get an equal half. The two rows
		/// hold the combined entry and the split entries.
		/// </summary>
		private static Grid CreateTwoAxisGrid()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.RowDefinitions.Add(new RowDefinition());
			grid.RowDefinitions.Add(new RowDefinition());
			return grid;
		}

		/// <summary>
		/// Spans both columns of row 0, so the combined entry is as wide as the N and E cells
		/// together.
		/// </summary>
		private static StackLayout CreateBothAxesCell(Entry entry)
		{
			var cell = new StackLayout();
			Grid.SetRow(cell, 0);
			Grid.SetColumn(cell, 0);
			Grid.SetColumnSpan(cell, 2);
			cell.Children.Add(entry);
			return cell;
		}

		private static Entry CreateAxisEntry(string placeholder, string path)
		{
			var entry = new Entry
			{
				HeightRequest = 48,
				Placeholder = placeholder,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			entry.SetBinding(Entry.TextProperty, path);
			return entry;
		}

		/// <summary>
		/// Caption and unit are optional: null skips that label. For example, a minutes cell has no
		/// caption and only the "'" unit. SetGridFontAttribute relies on this StackLayout-per-cell
		/// shape when it walks a grid.
		/// </summary>
		private static StackLayout CreateCoordinateCell(int column, int row, string caption, Entry entry, string unit)
		{
			var cell = new StackLayout { Orientation = StackOrientation.Horizontal };
			Grid.SetColumn(cell, column);
			Grid.SetRow(cell, row);
			if (caption != null)
			{
				cell.Children.Add(new Label { Text = caption });
			}

			cell.Children.Add(entry);
			if (unit != null)
			{
				cell.Children.Add(new Label { Text = unit });
			}

			return cell;
		}

		/// <summary>
		/// The factory runs once per created cell. With RecycleElement, a cell is later rebound to
		/// other items, so the enabled state, background, text and accessibility names are all
		/// bound rather than assigned.
		/// </summary>
		private DataTemplate CreateSearchItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var cell = new ViewCell();
				// nameof ties these paths to SearchSelectItemModel's property names, so renaming a
				// property there updates the binding paths.
				cell.SetBinding(Cell.IsEnabledProperty, nameof(SearchSelectItemModel.IsEnabled));

				var layout = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.Center,
					Padding = new Thickness(0d, 10d)
				};
				layout.SetBinding(VisualElement.BackgroundColorProperty,
					new Binding(nameof(SearchSelectItemModel.IsEnabled), converter: GetBoolToColorConverter()));
				layout.SetValue(AutomationProperties.IsInAccessibleTreeProperty, (bool?)true);
				layout.SetBinding(AutomationProperties.NameProperty, nameof(SearchSelectItemModel.Text));

				var label = new Label
				{
					Margin = new Thickness(5d, 0d),
					VerticalTextAlignment = TextAlignment.Center
				};
				label.SetBinding(Label.TextProperty, nameof(SearchSelectItemModel.Text));
				layout.Children.Add(label);

				var image = new Image
				{
					HeightRequest = 25d,
					WidthRequest = 48d,
					Source = ImageSource.FromFile("right.png"),
					HorizontalOptions = LayoutOptions.EndAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand
				};
				image.SetValue(AutomationProperties.IsInAccessibleTreeProperty, (bool?)true);
				image.SetBinding(AutomationProperties.NameProperty,
					new Binding(nameof(SearchSelectItemModel.ExpandDescription), BindingMode.OneWay));
				layout.Children.Add(image);

				cell.View = layout;
				return cell;
			});
		}

		/// <summary>
		/// Looks first in this page's resources, then in the application's. It returns null if
		/// neither holds the key or the value is not an IValueConverter, instead of throwing like
		/// GetStaticResource.
		/// </summary>
		private IValueConverter GetBoolToColorConverter()
		{
			const string key = "BoolToColorConverter";
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value as IValueConverter;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value as IValueConverter;
			return null;
		}


		#region Entry TextChanged fields

		private void Entry_TextChanged ( object sender, TextChangedEventArgs e ) 
		{
			// The button becomes visible only above 14 characters: 15 characters show it, 14 hide
			// it.
			App.Locator.SearchInitial.SearchButtonVisible = e.NewTextValue.Length > 14;
		}

		private void AddressEntry_TextChanged ( object sender, TextChangedEventArgs e ) 
		{
			// At least three characters are needed: "ab" leaves the address search disabled, "abc"
			// enables it.
			App.Locator.SearchInitial.SearchAddressButtonEnabled = e.NewTextValue.Length >= 3;
		}

		private void Entry_Completed ( object sender, EventArgs e ) 
		{
			App.Locator.SearchInitial.ParcelNumber = ( ( Entry ) sender ).Text;
		}

		/// <summary>
		/// Rejects any edit containing characters other than digits, minus or point by writing the
		/// previous text back. That write raises TextChanged again with the old text, which passes.
		/// For example, typing "a" after "52.1" restores "52.1". Empty text skips the check, so an
		/// entry can always be cleared. Only the character set is checked, not whether the text
		/// forms a number.
		/// </summary>
		private void EntryNE_TextChanged ( object sender, TextChangedEventArgs e )
		{
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) )
			{
				if ( !Regex.IsMatch ( e.NewTextValue, "^[-.0-9]+$" ) )
				{
					if ( sender is Entry entry ) entry.Text = e.OldTextValue;
				}
			}
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonForWGSEnabled ();
		}

		private void NEEntryBoth_TextChanged ( object sender, TextChangedEventArgs e )
		{
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) ) 
			{
				// The combined form also admits comma and space, so "52.1, 21.0" passes where the
				// separate entries would reject it.
				if ( !Regex.IsMatch ( e.NewTextValue, "^[-.0-9, ]+$" ) )
				{
					if ( sender is Entry entry ) entry.Text = e.OldTextValue;
				}
			}
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonForWGSEnabled ();
		}

		private void EntryXY_TextChanged ( object sender, TextChangedEventArgs e )
		{
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) )
			{
				if ( !Regex.IsMatch ( e.NewTextValue, "^[-.0-9]+$" ) )
				{
					if ( sender is Entry entry ) entry.Text = e.OldTextValue;
				}
			}
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonFor92Enabled ();
		}

		private void EntryXYBoth_TextChanged ( object sender, TextChangedEventArgs e )
		{
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) )
			{
				if ( !Regex.IsMatch ( e.NewTextValue, "^[-.0-9, ]+$" ) )
				{
					if ( sender is Entry entry ) entry.Text = e.OldTextValue;
				}
			}
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonFor92Enabled ();
		}

		/// <summary>
		/// Filters characters like the other handlers, restyles the sender (italic when empty,
		/// upright when filled) and enables searching only when all six DMS parts are filled and
		/// the DMS radio is checked.
		/// </summary>
		private void EntryDegrees_TextChanged ( object sender, TextChangedEventArgs e )
		{
			var entry = sender as Entry;
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) ) 
			{
				if ( !Regex.IsMatch ( e.NewTextValue, "^[-.0-9]+$" ) )
				{
					if ( entry != null ) entry.Text = e.OldTextValue;
				}
			}
			if ( entry != null ) 
			{
				// Reads entry.Text rather than NewTextValue, so after a rejected edit the style
				// follows the restored text.
				if ( string.IsNullOrEmpty ( entry.Text ) ) SetEntryFontItalicNormal ( entry );
				else SetEntryFontNormal ( entry );
			}
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = !string.IsNullOrEmpty ( EntryDegreesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryDegreesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsE.Text ) &&
			                                                           RadioDMS.IsChecked;
		}

		/// <summary>
		/// Setting Text raises each entry's TextChanged handler, so the button state is recomputed,
		/// and through the two-way bindings the matching model values are cleared as well.
		/// </summary>
		private void ClearWGSEntries ( )
		{
			EntryE.Text = string.Empty;
			EntryN.Text = string.Empty;
			EntryNE.Text = string.Empty;
		}

		private void ClearPUWG92Entries ( )
		{
			EntryX.Text = string.Empty;
			EntryY.Text = string.Empty;
			EntryXY.Text = string.Empty;
		}

		private void ClearDMSEntries ( )
		{
			EntryDegreesE.Text = string.Empty;
			EntryDegreesN.Text = string.Empty;
			EntryMinutesE.Text = string.Empty;
			EntryMinutesN.Text = string.Empty;
			EntrySecondsE.Text = string.Empty;
			EntrySecondsN.Text = string.Empty;
		}

		/// <summary>
		/// It runs both on checking and on unchecking. Only checking changes the type and the grid;
		/// in both cases the button state is recomputed, and it becomes false once the radio is
		/// unchecked.
		/// </summary>
		private void Radio92_OnCheckedChanged ( object sender, CheckedChangedEventArgs e )
		{
			if ( sender is RadioButton radio && radio.IsChecked ) 
			{
				App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92Both;
				SetGridEnabled ( Grid92 );
			}
			
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonFor92Enabled ();
		}

		private bool SearchButtonFor92Enabled ()
		{
			// && binds tighter than ||, so this reads (X and Y filled, or XY filled) and Radio92
			// checked. For example, X "1" with Y and XY empty gives false, while XY "1, 2" alone
			// gives true when the radio is checked.
			return ( !string.IsNullOrEmpty ( EntryX.Text ) && !string.IsNullOrEmpty ( EntryY.Text ) || !string.IsNullOrEmpty ( EntryXY.Text ) ) && Radio92.IsChecked;
		}

		private bool SearchButtonForWGSEnabled ()
		{
			return ( !string.IsNullOrEmpty ( EntryE.Text ) && !string.IsNullOrEmpty ( EntryN.Text ) || !string.IsNullOrEmpty ( EntryNE.Text ) ) && RadioWGS.IsChecked;
		}

		/// <summary>
		/// Checking WGS selects the combined form, WGS84Both, by default; focusing the separate N
		/// or E entry switches the type to WGS84.
		/// </summary>
		private void RadioWGS_OnCheckedChanged ( object sender, CheckedChangedEventArgs e )
		{
			if ( sender is RadioButton radio && radio.IsChecked ) 
			{
				App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.WGS84Both;
				SetGridEnabled ( GridWGS );
			}
			
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonForWGSEnabled ();
		}

		private void RadioDMS_OnCheckedChanged ( object sender, CheckedChangedEventArgs e )
		{
			if ( sender is RadioButton radio && radio.IsChecked )
			{
				App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.DMS;
				SetGridEnabled ( GridDMS );
			}
			
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = !string.IsNullOrEmpty ( EntryDegreesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryDegreesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsE.Text ) &&
			                                                           RadioDMS.IsChecked;
		}

		/// <summary>
		/// Disables and italicizes all three grids, then re-enables the chosen one. Passing a grid
		/// that is already active still works, because it is turned off and then back on. All three
		/// grid fields must be set.
		/// </summary>
		private void SetGridEnabled ( Grid grid )
		{
			Grid92.IsEnabled = false;
			SetGridFontAttribute ( Grid92, FontAttributes.Italic );
			GridWGS.IsEnabled = false;
			SetGridFontAttribute ( GridWGS, FontAttributes.Italic );
			GridDMS.IsEnabled = false;
			SetGridFontAttribute ( GridDMS, FontAttributes.Italic );
			grid.IsEnabled = true;
			SetGridFontAttribute ( grid, FontAttributes.None );
		}

		private void SetGridFontAttribute ( Grid grid, FontAttributes fontAttributes )
		{
			// Walks only the StackLayout cells placed directly in the grid and the labels and
			// entries directly inside them. This matches the shape built by CreateCoordinateCell
			// and CreateBothAxesCell; deeper nesting would be skipped.
			var stackLayouts = grid.Children.OfType <StackLayout> ();
			foreach ( var stackLayout in stackLayouts ) 
			{
				var labelsEntries = stackLayout.Children
				                               .Where ( x => x is Label || x is Entry )
				                               .ToList ();

				foreach ( var labelEntry in labelsEntries )
				{
					if ( labelEntry is Label label ) label.FontAttributes = fontAttributes;
					else if ( labelEntry is Entry entry ) 
					{
						// Entries of a disabled grid take the greyed style. Entries of the enabled
						// grid stay italic but in the enabled colour, until a focus handler makes
						// one form upright.
						if ( fontAttributes == FontAttributes.Italic ) SetEntryFontItalic ( entry );
						else SetEntryFontItalicNormal ( entry );
					}
				}
			}
		}

		/// <summary>
		/// Focusing the combined XY entry makes it the active form and greys X and Y. The model
		/// type is set to match, which also decides which form SetAppearanceAccordingToSearchType
		/// restores.
		/// </summary>
		private void EntryXYBoth_OnFocused ( object sender, FocusEventArgs e )
		{
			SetEntryFontNormal ( EntryXY );
			SetEntryFontItalic ( EntryX );
			SetEntryFontItalic ( EntryY );
			App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92Both;
		}

		/// <summary>
		/// Focusing X or Y swaps the roles: X and Y become active, XY is greyed, and the type
		/// becomes the separate-axes PUWG92.
		/// </summary>
		private void EntryXY_OnFocused ( object sender, FocusEventArgs e )
		{
			SetEntryFontItalic ( EntryXY );
			SetEntryFontNormal ( EntryX );
			SetEntryFontNormal ( EntryY );
			App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92;
		}

		private void EntryNEBoth_OnFocused ( object sender, FocusEventArgs e )
		{
			SetEntryFontNormal ( EntryNE );
			SetEntryFontItalic ( EntryN );
			SetEntryFontItalic ( EntryE );
			App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.WGS84Both;
		}

		private void EntryNE_OnFocused ( object sender, FocusEventArgs e )
		{
			SetEntryFontItalic ( EntryNE );
			SetEntryFontNormal ( EntryN );
			SetEntryFontNormal ( EntryE );
			App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.WGS84;
		}
	}

	#endregion
}
