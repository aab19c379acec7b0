/*
 * Holds one downloaded forest subarea row: its position in the forest and civil administrative
 * levels, stand and site attributes, four code values, and the area's geometry as bytes. The base
 * class carries every column but no table name. The two empty derived classes give the same
 * columns a different SQLite table name each, so inspectorate downloads and extent downloads are
 * stored apart with an identical schema. Only the four code properties use explicit backing
 * fields; all other members are auto-properties.
 */
using System.ComponentModel;
using System.Diagnostics;
using SQLite;

namespace draroTec.Model.OfflineData
{
    /// <summary>
    /// Both derived classes inherit every column from here, so adding or renaming a property
    /// changes the schema of both tables at once.
    /// </summary>
    public class BelmetecDownloadedSubarea : INotifyPropertyChanged
    {
        public int ExtentId { get; set; }
        public int ArodesIntNum { get; set; }
        public int Year { get; set; }
        public string AddressForest { get; set; }
        public string OwnerCatName { get; set; }
        public string RegionName { get; set; }
        public string InspectorateName { get; set; }
        public string ForestDistrictName { get; set; }
        public string ForestRangeName { get; set; }
        public string CountyName { get; set; }
        public string DistrictName { get; set; }
        public string MunicipalityName { get; set; }
        public string CommunityName { get; set; }
        public string CompartmentAndSubarea { get; set; }
        public double SubArea { get; set; }
        public string Silviculture { get; set; }
        public int RotationAge { get; set; }
        public string AreaType { get; set; }
        public string StandStruct { get; set; }
        public string SiteType { get; set; }
        public string Degradation { get; set; }
        public string Moisture { get; set; }
        public string SoilType { get; set; }
        public string VegCover { get; set; }
        public string PlantCommunity { get; set; }
        public string ProtCategory { get; set; }
        public string ForestFunction { get; set; }
        public string ProtSite { get; set; }
        public string Cause { get; set; }
        public string DamageDegree { get; set; }
        public string ArodStoreysDesc { get; set; }
        public string StoreySpeciesDesc { get; set; }
        public string ArodCuesDesc { get; set; }
        public string RegionCd { get; set; }
        public string InspectorateCd { get; set; }
        /// <summary>
        /// The four code values are held in private fields. They are read back as well, so SQLite
        /// stores them and the offline searches can select by them.
        /// </summary>
        public string ForestDistrictCd { get => _forestDistrictCd; set => _forestDistrictCd = value; }
        public string ForestRangeCd { get => _forestRangeCd; set => _forestRangeCd = value; }
        public string CompartmentCd { get => _compartmentCd; set => _compartmentCd = value; }
        public string SubareaCd { get => _subareaCd; set => _subareaCd = value; }
        /// <summary>
        /// SQLite stores a byte array as a blob. This class neither writes nor checks the geometry
        /// format, so whatever code fills it decides the encoding.
        /// </summary>
        public byte[] SubareaGeom { get; set; }

        /// <summary>
        /// Hidden from debugger variable windows; the fields only hold the code values.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _forestDistrictCd;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _forestRangeCd;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _compartmentCd;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _subareaCd;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The quoted table name, including its capital L in "DownLoaded", is the name on disk.
    /// Changing the spelling makes SQLite read and create a different table, and rows stored
    /// earlier are no longer found.
    /// </summary>
    [Table("BelmetecDownLoadedSubareasInspectorate")]
    public class BelmetecDownloadedInspectorateSubarea : BelmetecDownloadedSubarea
    {

    }

    /// <summary>
    /// The same columns as the inspectorate table, stored under a second table name. Rows in one
    /// table are never visible through the other class.
    /// </summary>
    [Table("BelmetecDownLoadedSubareasExtent")]
    public class BelmetecDownloadedExtentSubarea : BelmetecDownloadedSubarea
    {
    }
}
