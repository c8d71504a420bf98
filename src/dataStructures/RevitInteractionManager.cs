/*
 * Adapts the host-neutral IProgramInteractionManager interface to a Revit document. It tracks the
 * current document, its display style and length units, keeps ticket pins as family instances,
 * turns incoming camera and clip data into Revit view orientations and section boxes, and forwards
 * picking, screenshots and exports to EventManager. Setting CurrentDoc is the entry point. For a
 * new document it rebinds DocumentChanged, checks units, raises ActiveDocumentChanged, clears pin
 * state and loads the pin family; on every set it recaptures the model box, reapplies pin colors
 * and rereads the display style. Incoming y-up coordinates become Revit z-up coordinates as (x,
 * -z, y), are converted to feet, and then pass through the active project location transform.
 */
using PluginResources.dataStructures;
using PluginResources.exceptions;
using repoInterface;
using repoInterface.dataTypes.customTickets;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using TordaTro.extensions;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using rDB = Autodesk.Revit.DB;
using rColor = System.Windows.Media.Color;
using Units = repoInterface.Units;
using View = repoInterface.dataTypes.customTickets.View;
using Windows = System.Windows;
using Utility = PluginResources.Utility;
using Autodesk.Revit.Exceptions;

namespace TordaTro.dataStructures
{
  class RevitInteractionManager : IProgramInteractionManager
  {
    /// <summary>
    /// View types listed by GetExportable2DViews; a view must also report CanBePrinted to be
    /// listed.
    /// </summary>
    private static readonly List<ViewType> supportedView2dTypes = new List<ViewType>()
    {
      ViewType.Section, ViewType.Detail, ViewType.Elevation, ViewType.AreaPlan,
      ViewType.CeilingPlan, ViewType.FloorPlan, ViewType.EngineeringPlan
    };

    #region RevitInteractionManager
    /// <summary>
    /// Receives the Revit-side work this class forwards: point picking, pin placement and removal,
    /// selection, viewpoint, screenshot, save and export. Several of these calls are handed
    /// callbacks.
    /// </summary>
    private EventManager eventManager;

    internal RevitInteractionManager()
    {
      this.eventManager = new EventManager();
    }
    #endregion

    #region Event Handling
    internal UIApplication UIApp { get; set; }

    private Document _currentDoc;
    internal Document CurrentDoc
    {
      get => this._currentDoc;
      // A set counts as a new project when there was no document, the previous one is no longer
      // valid, or a different document is given; setting the same document only runs the per-view
      // steps below.
      set
      {
        // New project
        if (this._currentDoc is null || !this._currentDoc.IsValidObject || !this._currentDoc.Equals(value))
        {
          this._currentDoc = value;

          // Removing before adding keeps exactly one subscription even if this Application already
          // had the handler from an earlier set; removing a handler that is not attached does
          // nothing.
          this._currentDoc.Application.DocumentChanged -= this.Application_DocumentChanged;
          this._currentDoc.Application.DocumentChanged += this.Application_DocumentChanged;

          // Must follow the assignment, because GetProjectUnits reads _currentDoc.
          this.CheckIfUnitsUpdated();

          ActiveDocumentChanged?.Invoke(this, null);

          // Pins
          this.pinToPosition.Clear();
          // Pin element ids belong to the previous document, so both pin maps are emptied before
          // the pin family is looked up in the new one.
          this.pinByName.Clear();
          this.LoadRevitFamilies();
        }
        // These run on every set, so the model box follows the active view (null when it is not
        // 3D) and pin colors are written to whichever view is now active.
        EstablishBbox();
        UpdatePinColorsOnViewChange();
        this.CurrDisplayStyle = this.CurrentDoc.ActiveView.DisplayStyle;
      }
    }

    /// <summary>
    /// Overrides are stored per view, so every pin's color override is written to the active view
    /// inside one transaction, and the view is then refreshed so the colors show.
    /// </summary>
    private void UpdatePinColorsOnViewChange()
    {
      using var t = new Transaction(this.CurrentDoc);
      t.Start("Update pin colors");
      // For some reason, have to keep changing OGS overrides
      foreach (var pin_kvp in this.pinByName)
      {
        var pin = pin_kvp.Value;
        this.CurrentDoc.ActiveView.SetElementOverrides(pin.ElementId, helper.ColorHelper.GeneratePinOGS(pin.PinColor, this.CurrentDoc));
      }
      t.Commit();
      var uiDoc = new UIDocument(this.CurrentDoc);
      uiDoc.RefreshActiveView();
    }

    /// <summary>
    /// Looks up the pin family by exact name. If it is missing, the .rfa under
    /// resources\revitFamilies next to the plugin assembly is loaded and its first symbol is
    /// activated, because a symbol must be active before instances can be placed. Any exception
    /// leaves pinSymbol null, which makes SupportsPins false and makes AddPins place nothing. The
    /// uncommitted transaction is then disposed, which rolls back the load.
    /// </summary>
    private void LoadRevitFamilies()
    {
      const string pinName = "Ticket_Pin";
      var allFamilies = new FilteredElementCollector(this.CurrentDoc).OfClass(typeof(Family));
      var family = allFamilies.FirstOrDefault(e => e.Name.Equals(pinName)) as Family;
      if (family is null)
      {
        using (var tx = new Transaction(this.CurrentDoc))
        {
          try
          {
            tx.Start("Load Family");
            var directoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var revitPath = directoryPath + @"\resources\revitFamilies\" + pinName + ".rfa";
            this.CurrentDoc.LoadFamily(revitPath, out family);

            // FirstOrDefault yields null when the family has no symbols, which is why the result
            // is checked before use.
            var symbolId = family.GetFamilySymbolIds().FirstOrDefault();
            if (symbolId != null)
            {
              var symbol = this.CurrentDoc.GetElement(symbolId) as FamilySymbol;
              if (!symbol.IsActive)
              {
                symbol.Activate();
              }
              this.pinSymbol = symbol;
            }
            else
            {
              this.pinSymbol = null;
            }
            tx.Commit();
          }
          catch
          {
            this.pinSymbol = null;
          }
        }
      }
      else
      {
        // The document already holds the family, so its first symbol is this document's pin.
        this.pinSymbol = this.CurrentDoc.GetElement(family.GetFamilySymbolIds().FirstOrDefault()) as FamilySymbol;
      }
    }

    /// <summary>
    /// Any change to any open document rereads the style of CurrentDoc's active view. The
    /// CurrDisplayStyle setter then raises DisplayStyleChanged only if the style actually differs.
    /// </summary>
    public void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
    {
      this.CurrDisplayStyle = this.CurrentDoc.ActiveView.DisplayStyle;
    }
    #endregion

    #region IProgramInteractionManager

    // Plugin-specific properties

    public string HostName { get => "Revit"; }
    /// <summary>
    /// False in the two realistic styles. ExportToFile copies this value into the export options.
    /// </summary>
    public bool CanOverrideMaterial => CurrDisplayStyle != DisplayStyle.Realistic &&
                                      CurrDisplayStyle != DisplayStyle.RealisticWithEdges;

    /// <summary>
    /// Textures are ruled out for Undefined, Wireframe and HLR styles.
    /// </summary>
    public bool CanExportTextures => CurrDisplayStyle != DisplayStyle.Undefined &&
                                              CurrDisplayStyle != DisplayStyle.Wireframe && CurrDisplayStyle != DisplayStyle.HLR;

    public bool CanExport2DViews => true;

    public bool SupportsClashSync { get => false; }
    public bool IsExporting { get; set; }
    public bool SupportsLevelOfDetail => true;
    public bool HasRotatedClipPlaneSupport => false;

    private DisplayStyle currDisplayStyle;

    public DisplayStyle CurrDisplayStyle
    {
      get => this.currDisplayStyle;
      // The event fires only on a real change and with a null sender, so frequent DocumentChanged
      // updates do not notify listeners again.
      set
      {
        if (value != this.currDisplayStyle)
        {
          this.currDisplayStyle = value;
          this.DisplayStyleChanged?.Invoke(null, new EventArgs());
        }
      }
    }
    #endregion

    #region Project Units
    public event EventHandler<ProjectUnitsChangedEventArgs> ProjectUnitsChanged;
    public event EventHandler ActiveDocumentChanged;
    public event EventHandler DisplayStyleChanged;

    /// <summary>
    /// Last units reported through ProjectUnitsChanged; it starts at the enum's default value.
    /// </summary>
    private Units projectUnits;

    /// <summary>
    /// Does nothing while ProjectUnitsChanged has no subscribers, so projectUnits is only compared
    /// and updated once someone listens. The delegate is copied to a local so it cannot become null
    /// between the check and the call.
    /// </summary>
    internal void CheckIfUnitsUpdated()
    {
      var changed = this.ProjectUnitsChanged;
      if (changed != null)
      {
        var currentUnits = this.GetProjectUnits();
        if (this.projectUnits != currentUnits)
        {
          this.projectUnits = currentUnits;
          var changeArgs = new ProjectUnitsChangedEventArgs(this.projectUnits);
          changed(this, changeArgs);
        }
      }
    }
    #endregion

    #region GetPoint

    public void PickPoint(Units units, Action<string> instructionUpdate, Action onCancelled, Action<List<double>> onComplete)
    {
      this.eventManager.PickPoint(units, instructionUpdate, onCancelled, onComplete);
    }
    #endregion

    #region Pins

    /// <summary>
    /// Placed pins keyed by ticket pin name. Entries are added only after Revit has created the
    /// instances.
    /// </summary>
    private readonly Dictionary<string, PinData> pinByName = new Dictionary<string, PinData>();
    /// <summary>
    /// Positions in Revit coordinates claimed by ClaimUniquePosition. Entries are added before
    /// placement, keyed by the same pin names.
    /// </summary>
    private Dictionary<string, XYZ> pinToPosition = new Dictionary<string, XYZ>();
    private FamilySymbol pinSymbol;

    /// <summary>
    /// One placed pin. It holds its family instance, its color, and the request's selection
    /// callbacks.
    /// </summary>
    private class PinData
    {
      private bool isSelected;

      internal PinData(AddPinRequest addPinRequest, FamilyInstance familyInstance)
      {
        this.OnElementSelected = addPinRequest.OnElementSelected;
        this.OnElementUnselected = addPinRequest.OnElementUnselected;
        this.Instance = familyInstance;
        this.PinColor = addPinRequest.color;
      }

      internal FamilyInstance Instance { get; }
      internal System.Windows.Media.Color PinColor { get; }
      internal ElementId ElementId => this.Instance.Id;

      private Action OnElementSelected { get; }
      private Action OnElementUnselected { get; }

      internal bool IsElementSelected
      {
        get => this.isSelected;
        // Callbacks fire only on a transition: setting true twice calls OnElementSelected once,
        // and setting false on an unselected pin calls nothing.
        set
        {
          if (this.isSelected != value)
          {
            this.isSelected = value;
            if (this.isSelected)
            {
              this.OnElementSelected?.Invoke();
            }
            else
            {
              this.OnElementUnselected?.Invoke();
            }
          }
        }
      }
    }

    /// <summary>
    /// Both maps are cleared right after the removal request, without waiting for onComplete. With
    /// no pins, onComplete runs immediately on the calling thread.
    /// </summary>
    public void RemoveAllPins(Action onComplete)
    {
      if (this.pinByName.Count > 0)
      {
        var pinsToRemove = new List<ElementId>();
        foreach (var pin in this.pinByName.Values)
        {
          pinsToRemove.Add(pin.ElementId);
        }
        this.eventManager.RemoveElements(pinsToRemove, onComplete);
        this.pinByName.Clear();
        this.pinToPosition.Clear();
      }
      else
      {
        onComplete();
      }
    }

    /// <summary>
    /// An unknown name is not an error: onComplete is simply called.
    /// </summary>
    public void RemovePin(string pinName, Action onComplete)
    {
      if (this.pinByName.TryGetValue(pinName, out var pinData))
      {
        this.eventManager.RemoveElements(new List<ElementId>() { pinData.ElementId }, onComplete);
        this.pinByName.Remove(pinName);
        this.pinToPosition.Remove(pinName);
      }
      else
      {
        onComplete();
      }
    }

    /// <summary>
    /// A null or unknown name clears the Revit selection through SelectElement(null), and no pin
    /// callbacks fire.
    /// </summary>
    public void SelectPin(string pinName)
    {
      if (pinName != null && this.pinByName.TryGetValue(pinName, out var pinData))
      {
        this.eventManager.SelectElement(pinData.ElementId);
        // Marking this pin fires its OnElementSelected; the loop below fires OnElementUnselected
        // for any other pin that was marked.
        pinData.IsElementSelected = true;
        // small optimization here, just unset the rest (expected only one is set at a time)
        foreach (var kvp in this.pinByName)
        {
          if (kvp.Key != pinName)
          {
            kvp.Value.IsElementSelected = false;
          }
        }
      }
      else
      {
        this.eventManager.SelectElement(null);
      }
    }

    /// <summary>
    /// Raises a point in Revit Z until it differs from every claimed position, then records it
    /// under the name. For example, three pins at p are stored at p, p+0.0006 and p+0.0012. A name
    /// that is already claimed makes Dictionary.Add throw.
    /// </summary>
    private XYZ ClaimUniquePosition(string name, XYZ pin)
    {
      var pinExistsInSameLocation = false;
      var offset = new XYZ(pin.X, pin.Y, pin.Z);

      do
      {
        foreach (var value in this.pinToPosition.Values)
        {
          // After a shift, break restarts the scan from the first stored position, since the
          // raised point may now match an earlier one. The flag keeps the result of the last
          // comparison, so the loop ends only after a full pass with no match.
          if ((pinExistsInSameLocation = offset.IsAlmostEqualTo(value)))
          {
            offset += new XYZ(0, 0, 0.0006); // ~0.18mm
            break;
          }
        }
      } while (pinExistsInSameLocation);

      this.pinToPosition.Add(name, offset);
      return offset;
    }

    public void AddPins(List<AddPinRequest> pinInfo, Units units, Action onComplete)
    {
      // Nothing is placed when the list is empty or the pin family failed to load; onComplete is
      // still called.
      if (pinInfo?.Count > 0 && this.pinSymbol != null)
      {
        var pinsToAdd = new List<Tuple<XYZ, rColor>>();
        foreach (var pin in pinInfo)
        {
          // revit uses y-axis coordinate in place of z-axis and vice versa
          var pos = pin.position;
          // The axis swap turns (1, 2, 3) into (1, -3, 2). The point is then converted to feet,
          // moved by the project location transform, and made unique before placement.
          var revitPos = this.ClaimUniquePosition(pin.pinName, TransformPt(units, new XYZ(pos[0], -pos[2], pos[1]), this.CurrentDoc));
          pinsToAdd.Add(new Tuple<XYZ, rColor>(revitPos, pin.color));
        }

        // The local function captures pinInfo and pinsToAdd, so pins enter pinByName only once the
        // instances exist.
        this.eventManager.AddPins(pinsToAdd, this.pinSymbol, OnPinsAdded);

        // Index i pairs the i-th request with the i-th created instance. This relies on
        // pinInstances arriving in the same order as pinsToAdd and with at least as many entries.
        void OnPinsAdded(List<FamilyInstance> pinInstances)
        {
          // add the pins in pins collection after transaction commit
          for (var i = 0; i < pinsToAdd.Count; ++i)
          {
            var instance = pinInstances[i];
            var pin = new PinData(pinInfo[i], instance);
            this.pinByName.Add(pinInfo[i].pinName, pin);
          }

          onComplete?.Invoke();
        }
      }
      else
      {
        onComplete?.Invoke();
      }
    }
    #endregion

    #region GetScreenshot

    public void GetScreenshot(Action<string> callBackWithFilePath)
    {
      this.eventManager.GetScreenshot(callBackWithFilePath);
    }
    #endregion

    #region MoveViewpoint

    /// <summary>
    /// Section box captured by EstablishBbox in the active 3D view. While it is null, MoveViewpoint
    /// does nothing.
    /// </summary>
    private BoundingBoxXYZ bbox;

    /// <summary>
    /// Does nothing if the view is invalid or no model box exists. Otherwise it converts the camera
    /// to Revit axes, builds an optional section box from the clip planes, and sends both to
    /// EventManager together with the perspective flag and the camera size in feet.
    /// </summary>
    public void MoveViewpoint(View view, Units units)
    {
      var rotatedClipsUsed = false;
      if (view.IsValid() && this.bbox != null)
      {
        var eye = new rDB.XYZ(view.camera.position[0], -view.camera.position[2], view.camera.position[1]);
        var up = new rDB.XYZ(view.camera.up[0], -view.camera.up[2], view.camera.up[1]);
        var fwd = new rDB.XYZ(view.camera.forward[0], -view.camera.forward[2], view.camera.forward[1]);

        BoundingBoxXYZ tempSecBox = null;
        try
        {
          if (view.clippingPlanes != null && view.clippingPlanes.Count > 0)
          {
            tempSecBox = CreateSectionBox(bbox, this._currentDoc, units, view.clippingPlanes, out rotatedClipsUsed);
          }
          var orientation = CreateNewViewOrientation(this._currentDoc, units, eye, up, fwd);
          // tempSecBox stays null when there are no clip planes.
          this.eventManager.SetViewpoint(orientation, tempSecBox, view.camera.IsPerspective(), Utility.ToFoot(units, view.camera.size));
        }
        catch (Exception ex)
        {
          // Wraps any failure so the message names the viewpoint move, with the cause kept as the
          // inner exception.
          throw new Exception("Failed to move viewpoint: " + ex.Message, ex);
        }

        // Thrown after the viewpoint was already sent. A tilted plane can only be approximated by
        // the axis-aligned box that CreateSectionBox builds from min/max values.
        if (rotatedClipsUsed)
        {
          throw new RotatedClipException();
        }
      }
    }

    /// <summary>
    /// Returns the 12 edges of the axis-aligned box from the min corner to the max corner.
    /// </summary>
    private Tuple<XYZ, XYZ>[] GenerateBoundaryLines(XYZ min, XYZ max)
    {
      var minX = min.X;
      var minY = min.Y;
      var minZ = min.Z;
      var maxX = max.X;
      var maxY = max.Y;
      var maxZ = max.Z;

      var maxXCorner = new XYZ(maxX, minY, minZ);
      var maxXYCorner = new XYZ(maxX, maxY, minZ);
      var maxYCorner = new XYZ(minX, maxY, minZ);
      var maxYZCorner = new XYZ(minX, maxY, maxZ);
      var maxZCorner = new XYZ(minX, minY, maxZ);
      var maxXZCorner = new XYZ(maxX, minY, maxZ);

      // Each edge starts at min or at a corner one step from min, except the last three, which
      // start at max. CreateSectionBox measures its line parameter from Item1.
      var lineList = new Tuple<XYZ, XYZ>[]
      {
        // Bottom Square
        new Tuple<XYZ, XYZ>(min, maxXCorner),
        new Tuple<XYZ, XYZ>(min, maxYCorner),
        new Tuple<XYZ, XYZ>(min, maxZCorner),
        // middle Square, closer to bottom Square
        new Tuple<XYZ, XYZ>(maxXCorner, maxXYCorner),
        new Tuple<XYZ, XYZ>(maxXCorner, maxXZCorner),
        new Tuple<XYZ, XYZ>(maxYCorner, maxXYCorner),
        new Tuple<XYZ, XYZ>(maxYCorner, maxYZCorner),
        // middle square, closer to top square
        new Tuple<XYZ, XYZ>(maxZCorner, maxXZCorner),
        new Tuple<XYZ, XYZ>(maxZCorner, maxYZCorner),
        // top Square
        new Tuple<XYZ, XYZ>(max, maxXZCorner),
        new Tuple<XYZ, XYZ>(max, maxXYCorner),
        new Tuple<XYZ, XYZ>(max, maxYZCorner)
      };
      return lineList;
    }

    /// <summary>
    /// Needs at least one point, since it reads points[0]; the only caller checks Count first. For
    /// example, (0,5,1) and (3,2,4) give min (0,2,1) and max (3,5,4).
    /// </summary>
    private void DetermineBoundingBox(List<XYZ> points, out XYZ currentMin, out XYZ currentMax)
    {
      var minX = points[0].X;
      var minY = points[0].Y;
      var minZ = points[0].Z;
      var maxX = points[0].X;
      var maxY = points[0].Y;
      var maxZ = points[0].Z;

      foreach (var point in points)
      {
        minX = minX < point.X ? minX : point.X;
        minY = minY < point.Y ? minY : point.Y;
        minZ = minZ < point.Z ? minZ : point.Z;
        maxX = maxX > point.X ? maxX : point.X;
        maxY = maxY > point.Y ? maxY : point.Y;
        maxZ = maxZ > point.Z ? maxZ : point.Z;
      }

      currentMin = new XYZ(minX, minY, minZ);
      currentMax = new XYZ(maxX, maxY, maxZ);
    }

    private bool IsAxisAligned(XYZ vector)
    {
      var xIsZero = Math.Abs(vector.X) < 1e-5;
      var yIsZero = Math.Abs(vector.Y) < 1e-5;
      var zIsZero = Math.Abs(vector.Z) < 1e-5;
      // True when at least two components are below 1e-5, meaning the vector lies along one axis;
      // a zero vector also passes.
      return (xIsZero && yIsZero) || (xIsZero && zIsZero) || (yIsZero && zIsZero);
    }

    /// <summary>
    /// A positive dot product means the test point lies on the side of the plane opposite the
    /// normal; clipDirection &lt; 0 removes that side, and clipDirection &gt; 0 removes the other.
    /// For example, with normal (0,0,1), the plane at z=5 and a point at z=2, the dot product is 3,
    /// so the point is clipped only when clipDirection &lt; 0. A point on the plane is clipped when
    /// clipDirection &gt; 0.
    /// </summary>
    private bool ShouldBeClipped(XYZ pointToTest, XYZ normal, XYZ pointOnPlane, int clipDirection)
    {
      var vectorPointToPlane = pointOnPlane - pointToTest;
      return (vectorPointToPlane.DotProduct(normal) > 0) ? clipDirection < 0 : clipDirection > 0;
    }

    /// <summary>
    /// Works only when the active view is 3D and returns null otherwise. The planes are applied in
    /// order: each one shrinks min and max, and the next plane works on the box already shrunk.
    /// </summary>
    private BoundingBoxXYZ CreateSectionBox(BoundingBoxXYZ _bbox, Document doc, Units units, List<Clip> clippingPlanes, out bool hasNonAxisAlignedSection)
    {
      hasNonAxisAlignedSection = false;
      if (doc.ActiveView is View3D)
      {
        var min = _bbox.Min;
        var max = _bbox.Max;
        foreach (var clip in clippingPlanes)
        {
          var normal = new XYZ(clip.normal[0], -clip.normal[2], clip.normal[1]);
          if (!IsAxisAligned(normal))
            hasNonAxisAlignedSection = true;

          // For a unit normal, this is the point of the plane n·p = -distance that lies closest to
          // the origin.
          var clipVector = normal * -clip.distance;

          // The normal and the plane point go through feet, the project location transform, and
          // then the box's inverse transform, because min and max are in the box's local frame.
          // This uses the field bbox, which MoveViewpoint also passes as _bbox.
          normal = bbox.Transform.Inverse.OfVector(TransformVector(units, normal, doc).Normalize());
          clipVector = bbox.Transform.Inverse.OfPoint(TransformPt(units, clipVector, doc));
          //get lines for clips

          var lineList = GenerateBoundaryLines(min, max);

          //clip bounding box
          var intersectionsOrCorners = new List<XYZ>();
          foreach (var line in lineList)
          {
            var lineVector = (line.Item2 - line.Item1).Normalize();
            var dotProduct = lineVector.DotProduct(normal);
            //shortcut
            var cornerAdded = false;
            //if the product is zero, plane and line are parallel
            if (dotProduct != 0.0)
            {
              //dot the line that intersects the plane normal with a vector from the beginning of the plane
              //to the beginning of the intersecting line
              var operand = (clipVector - line.Item1).DotProduct(normal);
              // Solves (start + t·dir - planePoint)·n = 0 for t. The edge direction is unit
              // length, so t is a distance from Item1.
              var parameter = operand / dotProduct;
              var intersection = line.Item1 + lineVector * parameter;
              //check if intersection actually intersects
              var lineLength = Math.Abs(line.Item1.DistanceTo(line.Item2));
              var intersectionLength = Math.Abs(line.Item1.DistanceTo(intersection));
              // The hit must lie ahead of the start point and before the end point.
              if (parameter >= 0 && lineLength > intersectionLength)
              {
                //short cut for intersections
                cornerAdded = true;
                // The kept endpoint is the one ShouldBeClipped would keep. operand > 0 puts the
                // start on the side that clipDirection < 0 removes, so the end survives then, and
                // the start survives otherwise.
                if (operand > 0.0)
                {
                  intersectionsOrCorners.Add(clip.clipDirection < 0 ? line.Item2 : line.Item1);
                }
                else
                {
                  intersectionsOrCorners.Add(clip.clipDirection < 0 ? line.Item1 : line.Item2);
                }
                intersectionsOrCorners.Add(intersection);
              }
            }

            // An edge not crossed by the plane lies wholly on one side (or is parallel to the
            // plane), so it is kept whole if either endpoint survives.
            if (!cornerAdded)
            {
              if (!ShouldBeClipped(line.Item1, normal, clipVector, clip.clipDirection) ||
                  !ShouldBeClipped(line.Item2, normal, clipVector, clip.clipDirection))
              {
                intersectionsOrCorners.Add(line.Item1);
                intersectionsOrCorners.Add(line.Item2);
              }
            }

          }
          // If the plane removes everything, the box from the previous plane is kept.
          if (intersectionsOrCorners.Count > 0)
          {

            DetermineBoundingBox(intersectionsOrCorners, out min, out max);
          }
        }

        var secbox = new BoundingBoxXYZ();
        secbox.Min = min;
        secbox.Max = max;
        // Reusing the model box transform keeps the new min and max in the same local frame.
        secbox.Transform = _bbox.Transform;
        return secbox;
      }
      return null;
    }

    private XYZ ToFoot(Units units, XYZ value)
    {
      return new XYZ(
        Utility.ToFoot(units, value.X),
        Utility.ToFoot(units, value.Y),
        Utility.ToFoot(units, value.Z));
    }

    /// <summary>
    /// OfVector ignores the translation, so directions only rotate. TransformPt uses OfPoint, which
    /// also applies the offset.
    /// </summary>
    private XYZ TransformVector(Units units, XYZ point, Document doc)
    {
      var feetVec = ToFoot(units, point);
      return doc.ActiveProjectLocation.GetTotalTransform().OfVector(feetVec);
    }

    private XYZ TransformPt(Units units, XYZ point, Document doc)
    {
      var feetVec = ToFoot(units, point);
      return doc.ActiveProjectLocation.GetTotalTransform().OfPoint(feetVec);
    }

    /// <summary>
    /// Null when the active view is not 3D. The eye is moved as a point, while up and forward are
    /// moved as directions and normalized.
    /// </summary>
    private ViewOrientation3D CreateNewViewOrientation(Document doc, Units units, XYZ eye, XYZ up, XYZ fwd)
    {
      if (doc.ActiveView is View3D)
      {
        eye = this.TransformPt(units, eye, doc);
        up = this.TransformVector(units, up, doc).Normalize();
        fwd = this.TransformVector(units, fwd, doc).Normalize();
        return new ViewOrientation3D(eye, up, fwd);
      }
      return null;
    }


    #endregion
    #region GetProjectUnits
    /// <summary>
    /// The current section box is saved and turned off, and the document is regenerated. Turning
    /// the box back on then makes Revit produce a new box, which is stored as bbox. Afterwards the
    /// saved box is restored, or the box is turned off again if none was active.
    /// </summary>
    private void EstablishBbox()
    {
      if (this._currentDoc.ActiveView is View3D view3d)
      {
        var t = new Transaction(this._currentDoc);
        t.Start("Getting bounding box...");
        BoundingBoxXYZ oldBoundingBox = null;
        if (view3d.IsSectionBoxActive)
        {
          oldBoundingBox = view3d.GetSectionBox();
          view3d.IsSectionBoxActive = false;
          // Hacky fix - attempt to fix equality issue here
          this._currentDoc.Regenerate();
        }
        view3d.IsSectionBoxActive = true;
        this.bbox = view3d.GetSectionBox();
        if (oldBoundingBox != null)
        {
          view3d.IsSectionBoxActive = true;
          view3d.SetSectionBox(oldBoundingBox);
        }
        else
        {
          view3d.IsSectionBoxActive = false;
        }

        t.Commit();
      }
      else
      {
        this.bbox = null;
      }
    }

    /// <summary>
    /// Returns None when there is no document or it has no units. The static overload returns
    /// Unknown for length units outside its list.
    /// </summary>
    public Units GetProjectUnits()
    {
      var unit = Units.None;
      var docUnits = this._currentDoc?.GetUnits();
      if (docUnits != null)
      {
        unit = GetProjectUnits(docUnits);
      }
      return unit;
    }

    private static Units GetProjectUnits(rDB.Units docUnits)
    {
      var unit = Units.Unknown;
      // Only the length format counts. Both feet formats map to Feet; inches and any other unit
      // give Unknown.
      var rvtUnit = docUnits.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
      if (rvtUnit.StrictlyEquals(UnitTypeId.Millimeters))
        unit = Units.Millimeters;
      else if (rvtUnit.StrictlyEquals(UnitTypeId.Centimeters))
        unit = Units.Centimeters;
      else if (rvtUnit.StrictlyEquals(UnitTypeId.Decimeters))
        unit = Units.Decimeters;
      else if (rvtUnit.StrictlyEquals(UnitTypeId.Meters))
        unit = Units.Meters;
      else if (rvtUnit.StrictlyEquals(UnitTypeId.FeetFractionalInches) || rvtUnit.StrictlyEquals(UnitTypeId.Feet))
        unit = Units.Feet;

      return unit;
    }
    #endregion

    #region Export Options
    public void ExportToFile(ExportOptions exportOpts, Action<float> progressUpdate, Action<string> progressMsgUpdate, Action<ExportResults, Exception> cb)
    {
      // Written before forwarding, so the export uses the material-override rule of the current
      // display style.
      exportOpts.CanOverrideMaterial = CanOverrideMaterial;
      this.eventManager.ExportToFile(exportOpts, this.ConvertEnumLodToInt(exportOpts.LevelOfDetail), progressUpdate, progressMsgUpdate, cb);
    }

    public void CancelExport()
    {
      this.eventManager.CancelExport();
    }
    #endregion
    public void SaveViewPoint(Units units, Action<Viewpoint> callback)
    {
      this.eventManager.SaveViewPoint(units, callback);
    }

    /// <summary>
    /// Returns an empty list when there is no valid document. Views are identified by their integer
    /// element id.
    /// </summary>
    public List<Exportable2DView> GetExportable2DViews()
    {
      var results = new List<Exportable2DView>();
      if (this.CurrentDoc != null && this.CurrentDoc.IsValidObject)
      {
        var all2DViews = new FilteredElementCollector(this.CurrentDoc).OfClass(typeof(rDB.View)).Cast<rDB.View>()
                                  .Where(v => supportedView2dTypes.Contains(v.ViewType) && v.CanBePrinted);
        foreach (var v in all2DViews)
        {
          results.Add(new Exportable2DView(v.Id.IntegerValue, v.Name, this.GetViewTypeName(v.ViewType)));
        }
      }
      return results;
    }
    /// <summary>
    /// The default branch is reached only for types outside supportedView2dTypes.
    /// </summary>
    private string GetViewTypeName(ViewType viewType)
    {
      switch (viewType)
      {
        case ViewType.Section:
          return "Section View";
        case ViewType.Detail:
          return "Detail View";
        case ViewType.Elevation:
          return "Elevation";
        case ViewType.AreaPlan:
          return "Area Plan";
        case ViewType.CeilingPlan:
          return "Ceiling Plan";
        case ViewType.EngineeringPlan:
          return "Engineering Plan";
        case ViewType.FloorPlan:
          return "Floor Plan";
        default:
          return "2D View";
      }
    }

    /// <summary>
    /// Turns the level-of-detail enum into the integer passed to export; for example, Medium gives
    /// 4. Any unlisted value gives 9, the same as MediumHigh.
    /// </summary>
    private int ConvertEnumLodToInt(Utility.LevelOfDetail levelOfDetail)
    {
      switch (levelOfDetail)
      {
        case Utility.LevelOfDetail.Low:
          return 1;
        case Utility.LevelOfDetail.Medium:
          return 4;
        case Utility.LevelOfDetail.MediumFine:
          return 7;
        case Utility.LevelOfDetail.MediumHigh:
          return 9;
        case Utility.LevelOfDetail.High:
          return 11;
        case Utility.LevelOfDetail.VeryHigh:
          return 15;
        default:
          return 9;
      }
    }

    /// <summary>
    /// Each pin's selection state is set from membership in the new selection. Because the setter
    /// fires only on change, only pins entering or leaving the selection raise their callbacks.
    /// </summary>
    internal void OnSelectionChanged(ISet<ElementId> elementIds)
    {
      // select pins contained within the selection
      foreach (var pinData in this.pinByName.Values)
      {
        pinData.IsElementSelected = elementIds.Contains(pinData.ElementId);
      }
    }

    public string GetSelectedClashReport()
    {
      throw new NotImplementedException();
    }
    public List<string> GetClashReports()
    {
      throw new NotImplementedException();
    }
    public List<Clash> GetClashesFromReport(string reportName, Units units)
    {
      throw new NotImplementedException();
    }
    public void UpdateClashes(string reportName, List<Clash> updatedClashes)
    {
      throw new NotImplementedException();
    }
    public View GetClashViewpoint(Clash clash, Units units)
    {
      throw new NotImplementedException();
    }
    /// <summary>
    /// True only after LoadRevitFamilies found or loaded a pin symbol for the current document.
    /// </summary>
    public bool SupportsPins => this.pinSymbol != null;
  }
}
