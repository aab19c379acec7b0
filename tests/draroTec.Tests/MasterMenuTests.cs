/*
 * Checks that MasterMenuViewModel.DeselectRegisterRouteMenuItem turns a toggled route item off and
 * runs that item's switch command. The test uses a one-item menu service, and Xamarin.Forms is set
 * up once by the static constructor.
 */
using System.Collections.ObjectModel;
using System.IO;
using draroTec.Host;
using draroTec.Model.MasterMenu;
using draroTec.Services.MasterMenu;
using draroTec.ViewModel.MasterMenu;
using Xamarin.Forms;
using Xunit;

namespace draroTec.Tests
{
    public class MasterMenuTests
    {
        /// <summary>
        /// A menu of one route switch whose command records the switch state.
        /// </summary>
        private class SwitchMenuService : IMasterMenuService
        {
            /// <summary>
            /// Null until the command runs; it then holds the switch state seen at that moment.
            /// </summary>
            public bool? ToggledWhenRun;

            public ObservableCollection<MasterMenuItemModel> MasterMenuItems { get; set; }

            /// <summary>
            /// The restored flag is ignored; each call builds a new collection and stores it in
            /// MasterMenuItems.
            /// </summary>
            public ObservableCollection<MasterMenuItemModel> GetMastrMenuItems(bool restored) =>
                MasterMenuItems = new ObservableCollection<MasterMenuItemModel>
                {
                    new MasterMenuItemModel
                    {
                        IsSwitchVisible = true,
                        IsItemEnabled = true,
                        IsRouteRegisterElement = true,
                        SwitchCommand = new Command(sender =>
                        {
                            ToggledWhenRun = ((MasterMenuItemModel) sender).IsSwitchToggled;
                        })
                    }
                };
        }

        /// <summary>
        /// Runs once before the class is first used, because Command and the view model need Forms
        /// to be initialised.
        /// </summary>
        static MasterMenuTests() =>
            FormsPlatform.Init(new UiThread(), Path.Combine(Path.GetTempPath(), "draroTec.Tests"));

        [Fact]
        public void DeselectRegisterRouteMenuItem_TurnsTheRouteSwitchOffThroughItsCommand()
        {
            var service = new SwitchMenuService();
            var menu = new MasterMenuViewModel(service);
            menu.MasterMenuItems[0].IsSwitchToggled = true;

            menu.DeselectRegisterRouteMenuItem();

            Assert.False(menu.MasterMenuItems[0].IsSwitchToggled);
            // Assert.False on a bool? also fails on null, so this proves the command ran and saw
            // the switch already off.
            Assert.False(service.ToggledWhenRun);
        }
    }
}
