/*
 * Builds one Microsoft dependency injection container in the constructor and installs it as the
 * CommunityToolkit Ioc.Default provider. Every registration is a singleton, so each property below
 * returns one shared instance for the life of the process. The container supplies any registered
 * service that a view model's constructor asks for. Ioc.Default accepts ConfigureServices only
 * once, so this constructor must run only once and before any property is read.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using draroTec.Services.BaseMaps;
using draroTec.Services.BelmetecMaps;
using draroTec.Services.FilePicker;
using draroTec.Services.Gps;
using draroTec.Services.MasterMenu;
using draroTec.Services.OfflineData;
using draroTec.Services.PointsAndRoutes;
using draroTec.Services.Search;
using draroTec.Services.SensorService;
using draroTec.Services.Utilities;
using draroTec.Services.Wms;
using draroTec.ViewModel.BaseMaps;
using draroTec.ViewModel.BelmetecMaps;
using draroTec.ViewModel.Identify;
using draroTec.ViewModel.Map;
using draroTec.ViewModel.MasterMenu;
using draroTec.ViewModel.OfflineData;
using draroTec.ViewModel.PointsAndRoutes;
using draroTec.ViewModel.Search;
using draroTec.ViewModel.Shapefile;
using draroTec.ViewModel.StandDescription;
using draroTec.ViewModel.Wms;
using draroTec.Services.Sensor;

namespace draroTec.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // Registering the same service type twice would let the later registration win on
            // resolution. Each type is registered only once here.
            var services = new ServiceCollection();

            // Singletons registered by type are created lazily on first resolution. A view model
            // and its services are therefore built when a property or a dependent type first needs
            // them, not here.
            services.AddSingleton<IBaseMapsService, BaseMapsService>()                              // Base maps service
                    .AddSingleton<BaseMapsViewModel>()                                              // Base maps view model
                    .AddSingleton<BaseViewModel>()                                                  // Base view model
                    .AddSingleton<IBelmetecMapsService, BelmetecMapsService>()                                // BELMETEC maps service
                    .AddSingleton<BelmetecMapsViewModel>()                                               // BELMETEC maps view model
                    .AddSingleton<MapViewModel>()                                                   // Map view model
                    .AddSingleton<IMasterMenuService, MasterMenuService>()                          // Master page content service
                    .AddSingleton<MasterMenuViewModel>()                                            // Master page content view model
                    .AddSingleton<IPointsAndRoutesService, PointsAndRoutesService>()                // Table of crosses and loops of the route service
                    .AddSingleton<PointsAndRoutesViewModel>()                                       // Table of crosses and loops of the route view model
                    .AddSingleton<IGpsService, GpsService>()                                        // Encapsulates GPS location from device service
                    .AddSingleton<OfflineDataViewModel>()                                           // Offline data view model
                    .AddSingleton<IDownloadedExtentsService, DownloadedExtentsService>()            // Offline data extent service
                    .AddSingleton<ShapefileViewModel>()                                             // Shapefile view model
                    .AddSingleton<IWmsService, WmsService>()                                        // WMS service
                    .AddSingleton<WmsViewModel>()                                                   // WMS view model
                    .AddSingleton<ISearchService, SearchService>()                                  // Search service
                    .AddSingleton<SearchViewModel>()                                                // Search view model
                    .AddSingleton<StandDescriptionViewModel>()                                      // Stand description view model
                    .AddSingleton<IdentifyViewModel>()                                              // Identify view model
                    .AddSingleton<SearchInitialViewModel>()                                         // Search initial view model
                    .AddSingleton<SearchAddressViewModel>()                                         // Search address view model
                    .AddSingleton<SearchListViewModel>()                                            // Search list view model
                    .AddSingleton<SelectInspectorateViewModel>()                                    // Select inspectorate view model
                    .AddSingleton<HelpViewModel>()                                                  // Help view model
                    .AddSingleton<IFilePickerService, FilePickerService>()                          // Abstraction for handling files
                    .AddSingleton<IGeometryHelpersService, GeometryHelpersService>()                // Service with back of the calculations perform geometry
                    .AddSingleton<IAveragerService, AveragerService>()                              // Service for normalize sensors parameters 
                    .AddSingleton<IUtilitiesService, UtilitiesService>()                            // Service with back of the various useful calculation
                    .AddSingleton<ISensorService, SensorService>();                                 // Sensors service


            // After this point, later changes to the collection do not affect the built provider.
            var serviceProvider = services.BuildServiceProvider();
            // Installs the provider globally. A second ViewModelLocator would try to configure
            // Ioc.Default again, and CommunityToolkit rejects that with an exception.
            Ioc.Default.ConfigureServices(serviceProvider);
        }
        /// <summary>
        /// Each property resolves on every access instead of caching, but the singleton lifetime
        /// makes repeated reads return the same object. GetService returns null for unregistered
        /// types, and every type exposed here is registered above.
        /// </summary>
        public IGpsService                  GpsService                  => Ioc.Default.GetService<IGpsService>();
        public BaseMapsViewModel            BaseMaps                    => Ioc.Default.GetService<BaseMapsViewModel>();
        public BelmetecMapsViewModel             BelmetecMaps                     => Ioc.Default.GetService<BelmetecMapsViewModel>();
        public MapViewModel                 Map                         => Ioc.Default.GetService<MapViewModel>();
        public MasterMenuViewModel          MasterMenu                  => Ioc.Default.GetService<MasterMenuViewModel>();
        public PointsAndRoutesViewModel     PointsAndRoutes             => Ioc.Default.GetService<PointsAndRoutesViewModel>();
        public OfflineDataViewModel         OfflineData                 => Ioc.Default.GetService<OfflineDataViewModel>();
        public ShapefileViewModel           Shapefile                   => Ioc.Default.GetService<ShapefileViewModel>();
        public WmsViewModel                 Wms                         => Ioc.Default.GetService<WmsViewModel>();
        public SearchViewModel              Search                      => Ioc.Default.GetService<SearchViewModel>();
        public StandDescriptionViewModel    StandDescription            => Ioc.Default.GetService<StandDescriptionViewModel>();
        public IdentifyViewModel            Identify                    => Ioc.Default.GetService<IdentifyViewModel>();
        public SearchInitialViewModel       SearchInitial               => Ioc.Default.GetService<SearchInitialViewModel>();
        public SearchAddressViewModel       SearchAddress               => Ioc.Default.GetService<SearchAddressViewModel>();
        public SearchListViewModel          SearchList                  => Ioc.Default.GetService<SearchListViewModel>();
        public SelectInspectorateViewModel  SelectInspectorate          => Ioc.Default.GetService<SelectInspectorateViewModel>();
        /// <summary>
        /// Help is a singleton, so its Navigation field and commands are shared by every page that
        /// binds to this property.
        /// </summary>
        public HelpViewModel                Help                        => Ioc.Default.GetService<HelpViewModel>();
    }
}
