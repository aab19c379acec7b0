using System;
using System.Linq;
using System.Text.RegularExpressions;
using draroTec.Model.Search;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search 
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SearchInitialPage : TabbedPage
	{
		public SearchInitialPage ( bool isOffline ) 
		{
			InitializeComponent ();

			App.Locator.SearchInitial.Navigation = Navigation;
			App.Locator.SearchInitial.SetSearchSelectList ( isOffline );
			App.Locator.SearchInitial.SetSearchNumberList ();
			BindingContext = App.Locator.SearchInitial;
			// WGS is the grid enabled at construction. OnAppearing later applies the saved search
			// type.
			SetGridEnabled ( GridWGS );
		}
		
		protected override void OnAppearing ( ) 
		{
			// This restores the tab saved in OnDisappearing. The index must stay within Children,
			// or the lookup throws.
			CurrentPage = Children [App.SearchPageIndex];
			SetAppearanceAccordingToSearchType ();
			base.OnAppearing ();
		}

		private void SetAppearanceAccordingToSearchType ( )
		{
			// Clearing the other formats' entries raises their TextChanged handlers, which
			// recompute the search button. The DMS branch leaves entry fonts unchanged.
			switch ( App.Locator.SearchInitial.CoordinatesModel.SearchType )
			{
				case SearchTypes.WGS84:
					RadioWGS.IsChecked = true;
					ClearDMSEntries ();
					ClearPUWG92Entries ();
					SetEntryFontItalic ( EntryNE );
					SetEntryFontNormal ( EntryN );
					SetEntryFontNormal ( EntryE );
					break;
				case SearchTypes.WGS84Both:
					RadioWGS.IsChecked = true;
					ClearDMSEntries ();
					ClearPUWG92Entries ();
					SetEntryFontNormal ( EntryNE );
					SetEntryFontItalic ( EntryN );
					SetEntryFontItalic ( EntryE );
					break;
				case SearchTypes.PUWG92:
					Radio92.IsChecked = true;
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

		private void SetEntryFontItalic ( Entry entry ) 
		{
			entry.FontAttributes = FontAttributes.Italic;
			// The resource must be an OnPlatform<Color>. Any other type under this key throws
			// InvalidCastException.
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Disabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Disabled" ];
		}

		private void SetEntryFontNormal ( Entry entry ) 
		{
			entry.FontAttributes = FontAttributes.None;
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
		}

		private void SetEntryFontItalicNormal ( Entry entry ) 
		{
			// The font is italic, as for a disabled entry, but the colour is the enabled one. This
			// marks an empty but usable field.
			entry.FontAttributes = FontAttributes.Italic;
			entry.PlaceholderColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
			entry.TextColor = ( Color ) ( OnPlatform<Color> ) Application.Current.Resources [ "Enabled" ];
		}

		protected override void OnDisappearing ( ) 
		{
			var currentPageIndex = Children.IndexOf ( CurrentPage );
			App.SearchPageIndex = currentPageIndex;
			base.OnDisappearing ();
		}


		#region Entry TextChanged fields

		private void Entry_TextChanged ( object sender, TextChangedEventArgs e ) 
		{
			// The search button shows only once the text is longer than 14 characters, so a
			// 14-character entry still keeps it hidden.
			App.Locator.SearchInitial.SearchButtonVisible = e.NewTextValue.Length > 14;
		}

		private void AddressEntry_TextChanged ( object sender, TextChangedEventArgs e ) 
		{
			// Address search needs at least 3 characters.
			App.Locator.SearchInitial.SearchAddressButtonEnabled = e.NewTextValue.Length >= 3;
		}

		private void Entry_Completed ( object sender, EventArgs e ) 
		{
			// The parcel number is stored only when the entry is completed, not on every
			// keystroke.
			App.Locator.SearchInitial.ParcelNumber = ( ( Entry ) sender ).Text;
		}

		private void EntryNE_TextChanged ( object sender, TextChangedEventArgs e )
		{
			if ( !string.IsNullOrEmpty ( e.NewTextValue ) )
			{
				// A rejected keystroke is undone by putting back the old text. That assignment
				// raises TextChanged again with the old value, which passes the pattern, so the
				// handler does not loop. Empty text skips the check and is always allowed.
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
				// Unlike the single-value pattern, this one also allows a comma and a space, so
				// two values can share one field.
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
				// An empty field keeps the italic placeholder look in the active colour. Any text
				// switches it to the normal font.
				if ( string.IsNullOrEmpty ( entry.Text ) ) SetEntryFontItalicNormal ( entry );
				else SetEntryFontNormal ( entry );
			}
			// All six degree, minute and second fields must be filled, and DMS must be the
			// selected mode.
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = !string.IsNullOrEmpty ( EntryDegreesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsN.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryDegreesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntryMinutesE.Text ) &&
			                                                           !string.IsNullOrEmpty ( EntrySecondsE.Text ) &&
			                                                           RadioDMS.IsChecked;
		}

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

		private void Radio92_OnCheckedChanged ( object sender, CheckedChangedEventArgs e )
		{
			if ( sender is RadioButton radio && radio.IsChecked ) 
			{
				App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92Both;
				SetGridEnabled ( Grid92 );
			}
			
			// This runs on both check and uncheck. A radio that has just been unchecked therefore
			// computes false here.
			App.Locator.SearchInitial.SearchCoordinatesButtonEnabled = SearchButtonFor92Enabled ();
		}

		private bool SearchButtonFor92Enabled ()
		{
			// && binds tighter than ||. The button is enabled when X and Y are both filled, or
			// when XY alone is filled, and in either case only while Radio92 is checked.
			return ( !string.IsNullOrEmpty ( EntryX.Text ) && !string.IsNullOrEmpty ( EntryY.Text ) || !string.IsNullOrEmpty ( EntryXY.Text ) ) && Radio92.IsChecked;
		}

		private bool SearchButtonForWGSEnabled ()
		{
			// The WGS rule has the same shape: E and N together, or NE alone, and only while
			// RadioWGS is checked.
			return ( !string.IsNullOrEmpty ( EntryE.Text ) && !string.IsNullOrEmpty ( EntryN.Text ) || !string.IsNullOrEmpty ( EntryNE.Text ) ) && RadioWGS.IsChecked;
		}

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

		private void SetGridEnabled ( Grid grid )
		{
			// Every grid is disabled first and only the target is enabled afterwards, so exactly
			// one coordinate format is editable at a time, even when the target is already
			// enabled.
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
			// Only StackLayouts that are direct children of the grid are visited, and within them
			// only direct Label and Entry children. Controls nested any deeper keep their font.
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
						if ( fontAttributes == FontAttributes.Italic ) SetEntryFontItalic ( entry );
						else SetEntryFontItalicNormal ( entry );
					}
				}
			}
		}

		/// <summary>
		/// Focusing a field selects whether the combined or the separate input is used. The unused
		/// input is greyed, and the search type follows the choice.
		/// </summary>
		private void EntryXYBoth_OnFocused ( object sender, FocusEventArgs e )
		{
			SetEntryFontNormal ( EntryXY );
			SetEntryFontItalic ( EntryX );
			SetEntryFontItalic ( EntryY );
			App.Locator.SearchInitial.CoordinatesModel.SearchType = SearchTypes.PUWG92Both;
		}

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
