/*
 * Holds the raw text typed into a coordinate search, in S42 or WGS84 fields. Nothing here parses
 * or validates the values, so every field may be empty or malformed.
 */
namespace draroTec.Model.Search
{
    public class SearchCoordinatesModel
    {
        #region S42

        /// <summary>
        /// An instance that is never set explicitly searches as WGS84Both.
        /// </summary>
        public SearchTypes SearchType { get; set; } = SearchTypes.WGS84Both;

        public string X { get; set; }

        public string Y { get; set; }

        public string XY { get; set; }

        public string N { get; set; }

        public string E { get; set; }

        public string NE { get; set; }


        #endregion

        #region WGS84

        public string DegreesN { get; set; }

        public string MinutesN { get; set; }

        public string SecondsN { get; set; }

        public string DegreesE { get; set; }

        public string MinutesE { get; set; }

        public string SecondsE { get; set; }

        #endregion
    }
}
