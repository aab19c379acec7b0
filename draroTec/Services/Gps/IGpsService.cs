using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace draroTec.Services.Gps
{
    public interface IGpsService
    {
        /// <summary>
        /// Null when permission is refused, no fix arrives or an error occurs.
        /// </summary>
        Task<Location> GetCurrentPosition();

        /// <summary>
        /// The arguments are Plugin.Geolocator's PositionEventArgs.
        /// </summary>
        event EventHandler PositionChanged;
        bool IsListening();
        Task<bool> StartListening(bool forRouteRegistering);
        Task PauseGpsListening();
        Task ResumeGpsListening();
        Task StopListening();
    }
}
