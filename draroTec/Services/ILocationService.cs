using System.Threading.Tasks;

namespace draroTec.Services
{
    /// <summary>
    /// The foreground service that keeps GPS alive while a route is recorded (Android).
    /// </summary>
    public interface ILocationService
    {
        Task StartLocationService();
        void StopLocationService(bool promptUser);
    }
}
