// Stand-in for Revit's API (views and graphic overrides); it is not Revit. A view keeps what is set on it.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
  public enum ViewType { Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, Schedule, DraftingView, DrawingSheet, Legend, Report, ProjectBrowser, SystemBrowser, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal }

  public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }

  public class OverrideGraphicSettings
  {
    public OverrideGraphicSettings() { }
    public OverrideGraphicSettings(OverrideGraphicSettings other)
    {
      IsSurfaceForegroundPatternVisible = other.IsSurfaceForegroundPatternVisible; SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
      SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor; IsSurfaceBackgroundPatternVisible = other.IsSurfaceBackgroundPatternVisible;
      SurfaceBackgroundPatternId = other.SurfaceBackgroundPatternId; SurfaceBackgroundPatternColor = other.SurfaceBackgroundPatternColor;
      ProjectionLinePatternId = other.ProjectionLinePatternId; ProjectionLineColor = other.ProjectionLineColor;
      ProjectionLineWeight = other.ProjectionLineWeight; Halftone = other.Halftone; Transparency = other.Transparency;
    }

    public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
    public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    /// <summary>-1 means no override.</summary>
    public int ProjectionLineWeight { get; private set; } = -1;
    public bool Halftone { get; private set; }
    public int Transparency { get; private set; }

    public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool v) { IsSurfaceBackgroundPatternVisible = v; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color c) { SurfaceBackgroundPatternColor = c; return this; }
    public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
    public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
    public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
    public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    /// <summary>
    /// Any integer is kept here; Revit accepts only 0 to 100 and throws otherwise.
    /// </summary>
    public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
  }

  public class View : Element
  {
    private readonly Dictionary<ElementId, OverrideGraphicSettings> elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    private readonly Dictionary<ElementId, OverrideGraphicSettings> categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
    private readonly Dictionary<ElementId, OverrideGraphicSettings> filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();

    public View(string name, ViewType viewType) : base(name) { ViewType = viewType; }

    public ViewType ViewType { get; }
    public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
    public bool CanBePrinted { get; set; } = true;
    public int Scale { get; set; } = 100;
    public HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();

    public SketchPlane SketchPlane { get; set; }
    /// <summary>Whether the active work plane is drawn; Show/HideActiveWorkPlane switch it.</summary>
    public bool IsActiveWorkPlaneVisible { get; private set; }
    public void ShowActiveWorkPlane() => IsActiveWorkPlaneVisible = true;
    public void HideActiveWorkPlane() => IsActiveWorkPlaneVisible = false;

    /// <summary>
    /// These setters store what they are given; in Revit, a view's Origin and its three directions
    /// are read-only.
    /// </summary>
    public virtual XYZ Origin { get; set; } = XYZ.Zero;
    public virtual XYZ UpDirection { get; set; } = XYZ.BasisY;
    public virtual XYZ RightDirection { get; set; } = XYZ.BasisX;
    /// <summary>Points from the screen towards the viewer.</summary>
    public virtual XYZ ViewDirection { get; set; } = XYZ.BasisZ;

    /// <summary>The level of detail the last export gave this view's ViewNode.</summary>
    public int ExportedLevelOfDetail { get; internal set; }

    public bool CropBoxActive { get; set; }
    public bool CropBoxVisible { get; set; }
    public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();

    public void SetElementOverrides(ElementId id, OverrideGraphicSettings ogs) => elementOverrides[id] = new OverrideGraphicSettings(ogs);
    public OverrideGraphicSettings GetElementOverrides(ElementId id) => elementOverrides.TryGetValue(id, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
    public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings ogs) => categoryOverrides[id] = new OverrideGraphicSettings(ogs);
    public OverrideGraphicSettings GetCategoryOverrides(ElementId id) => categoryOverrides.TryGetValue(id, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
    public void AddFilter(ElementId filterId) => filterOverrides[filterId] = new OverrideGraphicSettings();
    public ICollection<ElementId> GetFilters() => filterOverrides.Keys.ToList();
    public void SetFilterOverrides(ElementId id, OverrideGraphicSettings ogs) => filterOverrides[id] = new OverrideGraphicSettings(ogs);
    public OverrideGraphicSettings GetFilterOverrides(ElementId id) => new OverrideGraphicSettings(filterOverrides[id]);
  }

  public class ViewOrientation3D
  {
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
      EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
    }
    public XYZ EyePosition { get; }
    public XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
  }

  public class View3D : View
  {
    private ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(0, 0, 0), XYZ.BasisZ, XYZ.BasisY);
    private BoundingBoxXYZ sectionBox;
    private readonly Parameter perspective;

    /// <summary>
    /// Public here; Revit creates 3D views through View3D.CreateIsometric and
    /// View3D.CreatePerspective instead.
    /// </summary>
    public View3D(string name, bool isPerspective = false) : base(name, ViewType.ThreeD)
    {
      perspective = new Parameter("Perspective", BuiltInParameterGroup.INVALID, isPerspective ? 1 : 0) { BuiltInParameter = BuiltInParameter.VIEWER_PERSPECTIVE };
      Parameters.Insert(perspective);
    }

    public bool IsPerspective => perspective.AsInteger() == 1;
    public void ToggleToPerspective() => perspective.Set(1);
    public void ToggleToIsometric() => perspective.Set(0);

    public ViewOrientation3D GetOrientation() => orientation;
    public void SetOrientation(ViewOrientation3D value) => orientation = value;

    /// <summary>
    /// The setters do nothing here: position and directions come only from SetOrientation, and
    /// ViewDirection is the negated forward direction, so the default forward of +Y gives a view
    /// direction of -Y.
    /// </summary>
    public override XYZ Origin { get => orientation.EyePosition; set { } }
    public override XYZ UpDirection { get => orientation.UpDirection; set { } }
    public override XYZ ViewDirection { get => -orientation.ForwardDirection; set { } }
    public override XYZ RightDirection { get => orientation.ForwardDirection.CrossProduct(orientation.UpDirection); set { } }

    /// <summary>Switching the box off drops it; switching it on without one fits it to the model's extent.</summary>
    public bool IsSectionBoxActive
    {
      get => sectionBox != null;
      set
      {
        if (!value)
        {
          sectionBox = null;
        }
        else if (sectionBox == null)
        {
          sectionBox = ModelExtent();
        }
      }
    }

    public BoundingBoxXYZ GetSectionBox() => sectionBox == null ? ModelExtent() : Copy(sectionBox);
    public void SetSectionBox(BoundingBoxXYZ box) => sectionBox = Copy(box);

    private static BoundingBoxXYZ Copy(BoundingBoxXYZ b) => new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = new Transform(b.Transform) };

    private BoundingBoxXYZ ModelExtent()
    {
      var points = Document.Elements.Where(e => e.Geometry != null && e.OwnerViewId == ElementId.InvalidElementId)
        .SelectMany(e => e.Geometry.Points(Transform.Identity)).ToList();
      if (points.Count == 0)
      {
        return new BoundingBoxXYZ();
      }
      return new BoundingBoxXYZ
      {
        Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
        Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
      };
    }
  }

  public class ViewPlan : View
  {
    public ViewPlan(string name, ViewType viewType, Level genLevel) : base(name, viewType) { GenLevel = genLevel; ViewDirection = XYZ.BasisZ; }
    public Level GenLevel { get; }
  }
}
