/*
 * Immutable record of one prohibition, made up of an inspectorate name, a forest range name and a
 * type. All three are readonly fields, set once by the constructor and never changed afterwards.
 */
using System;

namespace draroTec.Model
{
    public class Prohibition
    {
        public readonly string InspectorateName;
        public readonly string ForestRangeName;
        public readonly string Type;

        public
            Prohibition(string inspectorateName, string forestRangeName, string type)
        {
            InspectorateName = inspectorateName;
            ForestRangeName = forestRangeName;
            Type = type;
        }
    }
}
