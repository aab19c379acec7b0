using Xamarin.Forms;
using Xamarin.Essentials;
using draroTec.Model.DatabaseItems;
using draroTec.Model.Functions;
using Rg.Plugins.Popup.Extensions;
using draroTec.Views.PointsAndRoutes.PopupViews;
using System.ComponentModel;
using draroTec.Model.Helpers;
using draroTec.Model.Routing;
using static draroTec.Model.Functions.Enums;
using draroTec.Views.Project;
using draroTec.Views.CoordinatesChooser;

namespace draroTec.Views.PointsAndRoutes
{
    // Vzhľad celej stránky
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointsAndRoutesPage : TabbedPage
    {
        #region CONSTRUCTOR    
        public PointsAndRoutesPage()
        {
            InitializeComponent();            
        }
        #endregion

        #region TEMPLATES
        /// <summary>
        /// Row template for the points list; every binding path names a BelmetecPoint property, so each
        /// row's binding context is expected to be a BelmetecPoint.
        /// </summary>
        private static DataTemplate CreatePointTemplate()
        {
            // Controls are built inside the factory so each row gets its own set; a single view
            // cannot be shared by several rows.
            return new DataTemplate(() =>
            {
                var selectedCheckBox = new CheckBox();
                // CheckBox, Entry, Editor and Switch bind two-way by default, so user edits write
                // straight back to the row's point.
                selectedCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(BelmetecPoint.Selected));

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(BelmetecPoint.Name));

                var nameEntry = new Entry();
                nameEntry.SetBinding(Entry.TextProperty, nameof(BelmetecPoint.Name));

                var descriptionLayout = new StackLayout();
                descriptionLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(BelmetecPoint.IsDescriptionVisible));

                // The editor grows as the description is typed, so the row height changes with it.
                var descriptionEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
                descriptionEditor.SetBinding(Editor.TextProperty, nameof(BelmetecPoint.Description));
                descriptionLayout.Children.Add(descriptionEditor);

                var switchDescriptionLabel = new Label();
                switchDescriptionLabel.SetBinding(Label.TextProperty, nameof(BelmetecPoint.PointSwitchDescription));

                var photosImage = new Image();
                photosImage.SetBinding(VisualElement.IsVisibleProperty, nameof(BelmetecPoint.HasPhotos));

                var visibleSwitch = new Switch();
                visibleSwitch.SetBinding(Switch.IsToggledProperty, nameof(BelmetecPoint.Visible));

                return new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { selectedCheckBox, nameLabel, photosImage }
                        },
                        nameEntry,
                        descriptionLayout,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children = { switchDescriptionLabel, visibleSwitch }
                        }
                    }
                };
            });
        }
        #endregion
    }
}
