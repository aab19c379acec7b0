/*
 * Contract that takes one degree value per call and returns an average.
 */
using System;

namespace draroTec.Services.Utilities
{
    public interface IAveragerService
    {
        Double GetAverageDegrees(Double degrees);
    }
}
