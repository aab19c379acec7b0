using System.ComponentModel;

namespace draroTec.Model.BelmetecMaps
{
    /// <summary>
    /// The thematic maps. Each description is the map's service name on the map and package
    /// servers; it is also the folder of the map's inspectorate packages and the value stored in
    /// the BelmetecMap column of the downloaded extents and inspectorates.
    /// </summary>
    public enum BelmetecMapTypes
    {
        [Description("Mapa_podstawowa_draroTec")] Standard,
        [Description("Mapa_drzewostanow_draroTec")] Stand,
        [Description("Mapa_fito_draroTec")] Plant,
        [Description("Mapa_form_wlasnosci_obsz_lesnych_draroTec")] Property,
        [Description("Mapa_lowiecka_draroTec")] Hunting,
        [Description("Mapa_siedlisk_draroTec")] Site,
        [Description("Mapa_turystyczna_draroTec")] Tourist,
        [Description("Mapa_zakazow_wstepu_do_lasu_draroTec")] Prohibited,
        [Description("Mapa_zagrozenia_pozarowego_draroTec")] FireDanger
    }
}
