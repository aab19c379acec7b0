namespace draroTec.Model.Search;

public class AddressParts
{
    /// <summary>
    /// Labels are read from AppResources once, when the instance is created; a culture change
    /// affects only instances created afterwards.
    /// </summary>
    public string REGION = global::draroTec.Resources.Localization.AppResources.Region;

    public string INSP = global::draroTec.Resources.Localization.AppResources.Inspectorate;

    public string DISTRICT = global::draroTec.Resources.Localization.AppResources.ForestDistrict;

    public string RANGE = global::draroTec.Resources.Localization.AppResources.Range;

    public string COMPART = global::draroTec.Resources.Localization.AppResources.Compartment;

    public string SUBAREA = global::draroTec.Resources.Localization.AppResources.Subarea;

    /// <summary>
    /// Fields ending in 98 form a separate label set alongside the unsuffixed ones.
    /// </summary>
    public string OBJECT98 = global::draroTec.Resources.Localization.AppResources.Object;

    /// <summary>
    /// Several fields share one resource, so their labels are always identical, e.g. DISTRICT and
    /// DISTRICT98.
    /// </summary>
    public string DISTRICT98 = global::draroTec.Resources.Localization.AppResources.ForestDistrict;

    public string RANGE98 = global::draroTec.Resources.Localization.AppResources.Range;

    public string CATEG98 = global::draroTec.Resources.Localization.AppResources.Category;

    public string COMPART98 = global::draroTec.Resources.Localization.AppResources.Compartment;

    public string SUBAREA98 = global::draroTec.Resources.Localization.AppResources.Subarea;

    public string COUNTY = global::draroTec.Resources.Localization.AppResources.County;

    /// <summary>
    /// The _LNP and _PARCEL fields form further sets reusing the same resources.
    /// </summary>
    public string DISTRICT_LNP = global::draroTec.Resources.Localization.AppResources.District;

    public string MUNICIP = global::draroTec.Resources.Localization.AppResources.Municipality;

    public string COMMUN = global::draroTec.Resources.Localization.AppResources.Community;

    public string CATEG = global::draroTec.Resources.Localization.AppResources.Category;

    public string COMPART_LNP = global::draroTec.Resources.Localization.AppResources.Compartment;

    public string SUBAREA_LNP = global::draroTec.Resources.Localization.AppResources.Subarea;

    public string PROVINCE_PARCEL = global::draroTec.Resources.Localization.AppResources.Province;

    public string COUNTY_PARCEL = global::draroTec.Resources.Localization.AppResources.CountyParcel;

    public string MUNICIP_PARCEL = global::draroTec.Resources.Localization.AppResources.Municipality;

    public string COMMUN_PARCEL = global::draroTec.Resources.Localization.AppResources.CadastralCommunity;

}
