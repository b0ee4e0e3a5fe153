// Stand-in for Autodesk's Revit API (RevitAPI.dll): type identifiers and unit conversion with Revit's real factors.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume => new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == String.Text) return StorageType.String;
            if (spec == Boolean.YesNo || spec == Int.Integer) return StorageType.Integer;
            return StorageType.Double;
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Ifc => new ForgeTypeId("autodesk.parameter.group:ifc-1.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.0");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.0");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.0");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.0");
        public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.0");
        public static ForgeTypeId CubicMeters => new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.0");
        public static ForgeTypeId CubicCentimeters => new ForgeTypeId("autodesk.unit.unit:cubicCentimeters-1.0.0");
    }

    public static class UnitUtils
    {
        /// <summary>How many of each unit make one internal unit (feet, square feet, cubic feet).</summary>
        private static readonly Dictionary<string, double> PerInternalUnit = new Dictionary<string, double>
        {
            [UnitTypeId.Feet.TypeId] = 1.0,
            [UnitTypeId.Meters.TypeId] = 0.3048,
            [UnitTypeId.Centimeters.TypeId] = 30.48,
            [UnitTypeId.Millimeters.TypeId] = 304.8,
            [UnitTypeId.SquareMeters.TypeId] = 0.09290304,
            [UnitTypeId.CubicMeters.TypeId] = 0.028316846592,
            [UnitTypeId.CubicCentimeters.TypeId] = 28316.846592,
        };

        private static double Factor(ForgeTypeId unit)
            => PerInternalUnit.TryGetValue(unit.TypeId, out var f) ? f
               : throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit " + unit.TypeId);

        /// <summary>
        /// Only seven units are known in this stub, and any other unit, inches for one, throws
        /// here, whereas Revit converts every unit it defines.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    }
}

namespace Autodesk.Revit.DB
{
    public static class LabelUtils
    {
        private static readonly Dictionary<string, string> GroupLabels = new Dictionary<string, string>
        {
            [GroupTypeId.Data.TypeId] = "Data",
            [GroupTypeId.IdentityData.TypeId] = "Identity Data",
            [GroupTypeId.Ifc.TypeId] = "IFC Parameters",
        };

        /// <summary>
        /// Only three groups have a label in this stub, always in English, and any other group
        /// gives "Other", whereas Revit gives each of its groups its own label in the session's
        /// language.
        /// </summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
            => GroupLabels.TryGetValue(groupTypeId.TypeId, out var label) ? label : "Other";
    }
}
