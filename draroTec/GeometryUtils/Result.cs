using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GeometryUtils
{
    /// <summary>
    /// One feature of an identify answer.
    /// </summary>
    public class Result
    {
        public string LayerName { get; set; }

        /// <summary>
        /// Every value as a string; the server sends "Null" for an empty value.
        /// </summary>
        public IDictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The ESRI JSON geometry ({"rings": [...]}) when asked for, else null.
        /// </summary>
        public JObject Geometry { get; set; }
    }

    public class IdentifyEventArgs : EventArgs
    {
        public IdentifyEventArgs(Result[] results)
        {
            Results = results;
        }

        public Result[] Results { get; }
    }
}
