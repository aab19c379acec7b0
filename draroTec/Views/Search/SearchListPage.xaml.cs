/*
 * Shows a modal list backed by the shared App.Locator.SearchList view model, which the constructor
 * fills before binding to it; picking an item raises ItemSelected and then closes the modal.
 */
using draroTec.Model.Search;
using draroTec.Resources.Localization;
using System;
using System.Collections.Generic;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace draroTec.Views.Search
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SearchListPage 
	{
		public event EventHandler ItemSelected;
		
		public SearchListPage(ForestType forestType, 
			bool isOffline,
			string addressElement,
			List<string> addressList)
		{
			InitializeComponent();
			App.Locator.SearchList.Navigation = this.Navigation;
			App.Locator.SearchList.SetSearchList(forestType, isOffline, addressElement, addressList);
			this.BindingContext = App.Locator.SearchList;
			// Title is set once here rather than bound, so later changes to the view model's Title
			// do not reach the page.
			this.Title = App.Locator.SearchList.Title;
		}

        async void OnItemSelected(object sender, EventArgs args)
        {
			var listView = sender as Xamarin.Forms.ListView;
            // Subscribers get the selected item as the sender, not in the args. The modal is
            // popped even when the sender is not a ListView.
            if (listView != null)
                ItemSelected?.Invoke(listView.SelectedItem, EventArgs.Empty);		
			
            await this.Navigation.PopModalAsync();        
        }
	}
}
