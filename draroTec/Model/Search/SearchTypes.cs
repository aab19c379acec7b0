namespace draroTec.Model.Search
{
    /// <summary>
    /// Coordinate search forms: WGS84 degrees, PUWG 1992 metres (each for one coordinate or both)
    /// and degrees-minutes-seconds.
    /// </summary>
    public enum SearchTypes
    {
        WGS84,
        WGS84Both,
        PUWG92,
        PUWG92Both,
        DMS
    }
}
