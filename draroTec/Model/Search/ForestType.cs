namespace draroTec.Model.Search
{
    /// <summary>
    /// Forest kinds searched by address: State Forests (LP), the "98" objects and forests outside
    /// the State Forests (LNP).
    /// </summary>
    public enum ForestType
    {
        None,
        LP,
        L98,
        LNP
    }
}
