/*
 * Plain lookup rows for two hierarchies: forest administration, running from region through
 * inspectorate, forest district, forest range and compartment to subarea, and civil
 * administration, running from county through district to municipality. Inspectorate,
 * ForestDistrict, ForestRange, District and Municipality also carry the codes of levels above
 * them. Year appears only on Inspectorate, ForestDistrict, ForestRange and Municipality.
 */
using System.Data.Common;

namespace draroTec.Model.Search
{
    public class Region
    {
        public string RegionCd { get; set; }

        public string RegionName { get; set; }
    }

    public class Inspectorate
    {
        public string InspectorateCd { get; set; }

        public string InspectorateName { get; set; }

        public string RegionCd { get; set; }

        /// <summary>
        /// XMin, YMin, XMax and YMax give the minimum and maximum corners of a bounding box.
        /// Inspectorate is the only level here that has one.
        /// </summary>
        public double XMin { get; set; }

        public double YMin { get; set; }

        public double XMax { get; set; }

        public double YMax { get; set; }

        public int Year { get; set; }
    }

    public class ForestDistrict
    {
        public string ForestDistrictCd { get; set; }

        public string ForestDistrictName { get; set; }

        public string RegionCd { get; set; }

        public string InspectorateCd { get; set; }

        public int Year { get; set; }

    }

    public class ForestRange
    {
        public string ForestRangeCd { get; set; }

        public string ForestRangeName { get; set; }

        public string RegionCd { get; set; }

        public string InspectorateCd { get; set; }

        /// <summary>
        /// The forest district code is named DistrictCd here, whereas ForestDistrict names it
        /// ForestDistrictCd. Anything that matches columns by name must use each class's own
        /// spelling.
        /// </summary>
        public string DistrictCd { get; set; }

        public int Year { get; set; }
    }

    /// <summary>
    /// Compartment and Subarea hold only a code and no name.
    /// </summary>
    public class Compartment
    {
        public string CompartmentCd { get; set; }
    }

    public class Subarea
    {
        public string SubareaCd { get; set; }
    }

    public class County
    {
        public string CountyCd { get; set; }

        public string CountyName { get; set; }

        public string CountryLtr { get; set; }
    }

    public class District
    {
        public string CountyCd { get; set; }

        public string DistrictCd { get; set; }

        public string DistrictName { get; set; }
    }

    public class Municipality
    {
        public string CountyCd { get; set; }

        public string DistrictCd { get; set; }

        public string MunicipalityCd { get; set; }

        public string MunicipalityName { get; set; }

        public int Year { get; set; }
        
    }
}
