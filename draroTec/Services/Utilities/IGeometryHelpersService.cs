/*
 * Contract that fetches NetTopologySuite geometries for a selected address string at the subarea,
 * inspectorate, compartment, range or parcel level, and adds a geometry or a Mapsui point to the
 * map.
 */
using draroTec.Model.Search;
using Mapsui;
using NetTopologySuite.Geometries;
using System;
using System.Threading.Tasks;

namespace draroTec.Services.Utilities
{
    public interface IGeometryHelpersService
    {
        /// <summary>
        /// Only the subarea lookup also takes an offline flag and a forest type.
        /// </summary>
        Task<Geometry> GetSubareaGeometry(String selectedAddress, bool isOffline, ForestType forestType);
        Task<Geometry> GetInspectorateGeometry(String selectedAddress);
        Task<Geometry> GetCompartmentGeometry(String selectedAddress);
        Task<Geometry> GetRangeGeometry(String selectedAddress);
        Task<Geometry> GetParcelGeometry(String selectedAddress);
        void AddSubareaGraphicToMap(Geometry geometry);
        void AddSearchPointToMap(MPoint point);
    }
}
