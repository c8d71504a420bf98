// Stand-in for Revit's API (parameters, units and formatting); it is not Revit. Values are stored in
// Revit's internal units (feet for lengths) and formatted on request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
  public enum BuiltInParameter { INVALID = -1, VIEWER_PERSPECTIVE = -1006024, DESIGN_OPTION_ID = -1002110 }

  public enum BuiltInParameterGroup { INVALID = -1, PG_CONSTRAINTS = -5000000, PG_CONSTRUCTION = -5000001, PG_GEOMETRY = -5000002, PG_IDENTITY_DATA = -5000003, PG_MATERIALS = -5000004, PG_PHASING = -5000005, PG_TEXT = -5000006, PG_GEOMETRY_POSITIONING = -5000007, PG_GRAPHICS = -5000008 }

  public enum BuiltInCategory { INVALID = -1, OST_Walls = -2000011, OST_Lines = -2000051, OST_TextNotes = -2000300, OST_Views = -2000279, OST_GenericAnnotation = -2000150, OST_GenericModel = -2000151, OST_RvtLinks = -2001352, OST_Entourage = -2001370 }

  public enum StorageType { None, Integer, Double, String, ElementId }

  public enum UnitSystem { Metric, Imperial }

  public class ForgeTypeId
  {
    public ForgeTypeId() : this(string.Empty) { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool StrictlyEquals(ForgeTypeId other) => other != null && other.TypeId == TypeId;
  }

  public static class SpecTypeId
  {
    public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area => new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
    public static class Int { public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); }
    public static class Boolean { public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); }
  }

  public static class UnitTypeId
  {
    public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
    public static ForgeTypeId Decimeters => new ForgeTypeId("autodesk.unit.unit:decimeters-1.0.1");
    public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId FeetFractionalInches => new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0");
    public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
    public static ForgeTypeId SquareMeters => new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
    public static ForgeTypeId SquareFeet => new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
    public static ForgeTypeId Degrees => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
  }

  public static class UnitUtils
  {
    // How many of each unit make one internal unit (a foot, a square foot, a radian).
    private static readonly Dictionary<string, double> perInternal = new Dictionary<string, double>
    {
      { UnitTypeId.Millimeters.TypeId, 304.8 }, { UnitTypeId.Centimeters.TypeId, 30.48 }, { UnitTypeId.Decimeters.TypeId, 3.048 },
      { UnitTypeId.Meters.TypeId, 0.3048 }, { UnitTypeId.Feet.TypeId, 1 }, { UnitTypeId.FeetFractionalInches.TypeId, 1 },
      { UnitTypeId.Inches.TypeId, 12 }, { UnitTypeId.SquareMeters.TypeId, 0.09290304 }, { UnitTypeId.SquareFeet.TypeId, 1 },
      { UnitTypeId.Degrees.TypeId, 180 / Math.PI }
    };

    internal static readonly Dictionary<string, string> symbols = new Dictionary<string, string>
    {
      { UnitTypeId.Millimeters.TypeId, "mm" }, { UnitTypeId.Centimeters.TypeId, "cm" }, { UnitTypeId.Decimeters.TypeId, "dm" },
      { UnitTypeId.Meters.TypeId, "m" }, { UnitTypeId.Feet.TypeId, "ft" }, { UnitTypeId.Inches.TypeId, "in" },
      { UnitTypeId.SquareMeters.TypeId, "m²" }, { UnitTypeId.SquareFeet.TypeId, "ft²" }, { UnitTypeId.Degrees.TypeId, "°" }
    };

    /// <summary>Whether the spec has units: a number of a kind (length, area, angle), not an integer, yes/no or reference.</summary>
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => new[] { SpecTypeId.Length, SpecTypeId.Area, SpecTypeId.Angle }.Any(s => s.StrictlyEquals(specTypeId));

    public static bool IsUnit(ForgeTypeId unit) => unit != null && perInternal.ContainsKey(unit.TypeId);

    public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / perInternal[unit.TypeId];

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * perInternal[unit.TypeId];
  }

  public static class LabelUtils
  {
    public static string GetLabelForSymbol(ForgeTypeId symbol)
    {
      var name = symbol.TypeId.Substring(symbol.TypeId.IndexOf(':') + 1);
      return name.Substring(0, name.LastIndexOf('-'));
    }
  }

  public class FormatOptions
  {
    private ForgeTypeId symbol = new ForgeTypeId();

    public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }

    private ForgeTypeId UnitTypeId { get; }
    public ForgeTypeId GetUnitTypeId() => UnitTypeId;
    public ForgeTypeId GetSymbolTypeId() => symbol;
    public void SetSymbolTypeId(ForgeTypeId value) => symbol = value;
    public bool CanHaveSymbol() => UnitUtils.symbols.ContainsKey(UnitTypeId.TypeId);
    public double Accuracy { get; set; } = 0.01;
    public bool SuppressTrailingZeros { get; set; }
    public bool SuppressLeadingZeros { get; set; }
    public bool SuppressSpaces { get; set; }
    public bool CanSuppressTrailingZeros() => UnitUtils.IsUnit(UnitTypeId);
    public bool CanSuppressLeadingZeros() => UnitUtils.IsUnit(UnitTypeId);
    public bool CanSuppressSpaces() => UnitUtils.IsUnit(UnitTypeId);

    /// <summary>The symbols a unit can be shown with; the first is "no symbol".</summary>
    public static IList<ForgeTypeId> GetValidSymbols(ForgeTypeId unitTypeId)
    {
      var list = new List<ForgeTypeId> { new ForgeTypeId() };
      if (UnitUtils.symbols.TryGetValue(unitTypeId.TypeId, out var s))
      {
        list.Add(new ForgeTypeId("autodesk.unit.symbol:" + s + "-1.0.1"));
      }
      return list;
    }

    internal string Format(double internalValue)
    {
      var value = UnitUtils.IsUnit(UnitTypeId) ? UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId) : internalValue;
      var decimals = Math.Max(0, (int)Math.Round(-Math.Log10(Accuracy)));
      // Always writes a plain decimal number with a point: a length of 1.5 ft in
      // FeetFractionalInches at the default accuracy 0.01 gives 2 decimals and "1.50". Revit
      // writes that unit as feet and fractional inches instead.
      var text = Math.Round(value, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);
      if (SuppressTrailingZeros && text.Contains("."))
      {
        text = text.TrimEnd('0').TrimEnd('.');
      }
      return symbol.Empty() ? text : text + (SuppressSpaces ? "" : " ") + LabelUtils.GetLabelForSymbol(symbol);
    }
  }

  public class Units
  {
    private readonly Dictionary<string, FormatOptions> options = new Dictionary<string, FormatOptions>();

    public Units(UnitSystem system)
    {
      var metric = system == UnitSystem.Metric;
      SetFormatOptions(SpecTypeId.Length, new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.FeetFractionalInches));
      SetFormatOptions(SpecTypeId.Area, new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet));
      SetFormatOptions(SpecTypeId.Angle, new FormatOptions(UnitTypeId.Degrees));
    }

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
    {
      if (!UnitUtils.IsMeasurableSpec(specTypeId))
      {
        throw new Autodesk.Revit.Exceptions.ArgumentException("specTypeId is not a measurable spec identifier. See UnitUtils.IsMeasurableSpec(ForgeTypeId).");
      }
      var o = options[specTypeId.TypeId];
      // The copy carries only the unit and the accuracy, so a symbol or suppression flag set
      // through SetFormatOptions is lost, unlike Revit, which returns the stored options in full.
      return new FormatOptions(o.GetUnitTypeId()) { Accuracy = o.Accuracy };
    }

    public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) => options[specTypeId.TypeId] = formatOptions;
  }

  public class Definition
  {
    private readonly ForgeTypeId spec;
    public Definition(string name, BuiltInParameterGroup group, ForgeTypeId spec) { Name = name; ParameterGroup = group; this.spec = spec ?? new ForgeTypeId(); }
    public string Name { get; }
    public BuiltInParameterGroup ParameterGroup { get; }
    public ForgeTypeId GetSpecTypeId() => spec;
  }

  /// <summary>A parameter; doubles of a spec are held in internal units.</summary>
  public class Parameter
  {
    private object value;
    private readonly ForgeTypeId unit;

    public Parameter(string name, BuiltInParameterGroup group, object value, ForgeTypeId spec = null, ForgeTypeId unit = null)
    {
      Definition = new Definition(name, group, spec);
      this.value = value;
      this.unit = unit ?? new ForgeTypeId();
      StorageType = value is string ? StorageType.String : value is double ? StorageType.Double : value is ElementId ? StorageType.ElementId : value is int ? StorageType.Integer : StorageType.None;
    }

    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
    public bool HasValue => value != null;
    internal Element Element { get; set; }

    /// <summary>
    /// Stores the value with no open transaction, where Revit throws; StorageType stays as the
    /// constructor set it, so on a double parameter AsDouble then gives 0.
    /// </summary>
    public bool Set(int v) { value = v; return true; }
    public string AsString() => value as string;
    public int AsInteger() => value is int i ? i : 0;
    public double AsDouble() => value is double d ? d : 0;
    public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
    public ForgeTypeId GetUnitTypeId() => unit;

    public string AsValueString() => AsValueString(null);

    public string AsValueString(FormatOptions formatOptions)
    {
      switch (StorageType)
      {
        case StorageType.Double:
          // With no options given, a double is formatted in the parameter's own unit, or left in
          // internal units if it has none, not by the document's Units as in Revit.
          return (formatOptions ?? new FormatOptions(unit)).Format(AsDouble());
        case StorageType.Integer:
          return AsInteger().ToString(CultureInfo.InvariantCulture);
        case StorageType.ElementId:
          return Element?.Document?.GetElement(AsElementId())?.Name ?? string.Empty;
        default:
          return AsString();
      }
    }
  }

  public class ParameterSet : IEnumerable
  {
    private readonly List<Parameter> parameters = new List<Parameter>();
    private readonly Element owner;
    internal ParameterSet(Element owner) { this.owner = owner; }
    public int Size => parameters.Count;
    public bool Insert(Parameter p) { p.Element = owner; parameters.Add(p); return true; }
    internal Parameter FirstOrDefault(Func<Parameter, bool> predicate) => parameters.FirstOrDefault(predicate);
    public IEnumerator GetEnumerator() => parameters.GetEnumerator();
  }
}
