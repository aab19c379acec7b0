using SQLite;

namespace draroTec.Model.OfflineData;

/// <summary>
/// Both subclasses share the base columns but map to separate SQLite tables via the Table
/// attribute, keeping inspectorate and extent downloads apart.
/// </summary>
[Table("BelmetecDownLoadedSubareasInspectorate")]
public class BelmetecDownloadedInspectorateSubarea : BelmetecDownloadedSubarea
{

}

[Table("BelmetecDownLoadedSubareasExtent")]
public class BelmetecDownloadedExtentSubarea : BelmetecDownloadedSubarea
{
}
