/*
 * Converts Revit ElementIds to and from long without binding at compile time to a particular
 * ElementId constructor.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace ScanToTopo.Core
{
    /// <summary>Compatibilité cross-version Revit 2024 (Int32 Value) → 2025 (Int64 Value).</summary>
    public static class ElementIdCompat
    {
        public static long ToLong(ElementId id)
        {
            // Relies on ElementId.ToString giving the numeric id; any non-numeric text gives -1.
            return long.TryParse(id.ToString(), out long v) ? v : -1L;
        }

        public static ElementId FromLong(long value)
        {
            // R2025+ : ElementId(long); R2024- : ElementId(int)
            var ctor = typeof(ElementId).GetConstructors()
                .FirstOrDefault(c =>
                {
                    var ps = c.GetParameters();
                    // Reflection picks the first one-parameter constructor taking long or int,
                    // whichever this Revit build provides.
                    return ps.Length == 1 && (ps[0].ParameterType == typeof(long) || ps[0].ParameterType == typeof(int));
                });
            if (ctor == null) return ElementId.InvalidElementId;

            // The value is boxed as long or cast to int to match that parameter; no matching
            // constructor or a failing invoke gives InvalidElementId.
            object param = ctor.GetParameters()[0].ParameterType == typeof(long)
                ? (object)value
                : (object)(int)value;
            try
            {
                return (ElementId)ctor.Invoke(new object[] { param });
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }
    }
}
