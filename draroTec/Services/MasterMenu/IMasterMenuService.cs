/*
 * Exposes the master menu items as a settable collection, plus GetMastrMenuItems, which returns
 * items for a restored flag.
 */
using System.Collections.ObjectModel;
using draroTec.Model.MasterMenu;

namespace draroTec.Services.MasterMenu
{
    public interface IMasterMenuService
    {
        ObservableCollection<MasterMenuItemModel> MasterMenuItems { get; set; }
        ObservableCollection<MasterMenuItemModel> GetMastrMenuItems(bool restored);
    }
}
