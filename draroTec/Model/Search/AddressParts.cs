/*
 * Maps each address part key to its localized display label read from AppResources. Several keys
 * share one resource: for example, DISTRICT and DISTRICT98 both read ForestDistrict, and COMPART,
 * COMPART98 and COMPART_LNP all read Compartment. These are public instance fields, not constants.
 * Their text is fixed when an instance is constructed, so a culture change made later does not
 * relabel an existing instance.
 */
using AppResources = draroTec.Resources.Localization.AppResources;

namespace draroTec.Model.Search;

public class AddressParts
{
    public string REGION = AppResources.Region;

    public string INSP = AppResources.Inspectorate;

    public string DISTRICT = AppResources.ForestDistrict;

    public string RANGE = AppResources.Range;

    public string COMPART = AppResources.Compartment;

    public string SUBAREA = AppResources.Subarea;

    public string OBJECT98 = AppResources.Object;

    public string DISTRICT98 = AppResources.ForestDistrict;

    public string RANGE98 = AppResources.Range;

    public string CATEG98 = AppResources.Category;

    public string COMPART98 = AppResources.Compartment;

    public string SUBAREA98 = AppResources.Subarea;

    public string COUNTY = AppResources.County;

    public string DISTRICT_LNP = AppResources.District;

    public string MUNICIP = AppResources.Municipality;

    public string COMMUN = AppResources.Community;

    public string CATEG = AppResources.Category;

    public string COMPART_LNP = AppResources.Compartment;

    public string SUBAREA_LNP = AppResources.Subarea;

    public string PROVINCE_PARCEL = AppResources.Province;

    public string COUNTY_PARCEL = AppResources.CountyParcel;

    public string MUNICIP_PARCEL = AppResources.Municipality;

    public string COMMUN_PARCEL = AppResources.CadastralCommunity;

}
