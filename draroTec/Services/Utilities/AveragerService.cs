using System;
using System.Collections.Generic;
using System.Linq;

namespace draroTec.Services.Utilities
{
    /// <summary>
    /// Smooths compass headings: the circular mean of the last windowSize readings (so 359° and
    /// 1° give 0°, not 180°), and the output moves only when the mean has turned by at least
    /// threshold degrees from the last output.
    /// </summary>
    public class AveragerService : IAveragerService
    {
        private readonly int _windowSize;
        private readonly int _threshold;
        private readonly Queue<double> _readings = new Queue<double>();
        private double? _output;

        public AveragerService(int windowSize = 5, int threshold = 1)
        {
            _windowSize = Math.Max(1, windowSize);
            _threshold = threshold;
        }

        public double GetAverageDegrees(double degrees)
        {
            _readings.Enqueue(degrees * Math.PI / 180);
            if (_readings.Count > _windowSize) _readings.Dequeue();

            var mean = Math.Atan2(_readings.Sum(Math.Sin), _readings.Sum(Math.Cos)) * 180 / Math.PI;
            mean = (mean + 360) % 360;
            // The smaller angle between the two headings, 0 to 180.
            var turn = _output.HasValue ? 180 - Math.Abs(Math.Abs(mean - _output.Value) - 180) : double.MaxValue;
            if (turn >= _threshold) _output = mean;
            return _output.Value;
        }
    }
}
