/*
 * Contract for a sensor that starts asynchronously, stops synchronously and raises
 * DirectionChanged.
 */
using System;
using System.Threading.Tasks;

namespace draroTec.Services.SensorService
{
    public interface ISensorService
    {
        Task Start();
        void Stop();
        bool IsActive();
        event EventHandler DirectionChanged;
    }
}
