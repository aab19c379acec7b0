/*
 * A code and description pair for a search list entry.
 */
using System.Data.Common;

namespace draroTec.Model.Search;

public class SearchListItemModel
{
    #region Poroperty
    public string Code { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// For example, Code "12" and Description "Oak" give "Element 12 Oak". A null part joins as
    /// empty text.
    /// </summary>
    public string CodeAndDescription => "Element " + Code + " " + Description;
    #endregion
}
