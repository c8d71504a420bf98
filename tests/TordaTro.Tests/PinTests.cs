/*
 * Exercises the manager's pin calls. AddPins places family instances at converted positions and
 * paints them with view overrides. SelectPin drives the UI selection and the per-pin selected and
 * unselected callbacks. RemovePin and RemoveAllPins delete pins. Requests run on Host.Idle, and
 * each call's completion callback is expected to run exactly once, even when there is nothing to
 * place or remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using repoInterface.dataTypes.customTickets;
using Xunit;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  public class PinTests
  {
    /// <summary>
    /// Builds a request whose selection callbacks log "+name" and "-name", so the tests can check
    /// the order of selection transitions. Only the red channel of the colour varies.
    /// </summary>
    private static AddPinRequest Pin(string name, double x, double y, double z, List<string> log = null, byte red = 255) => new AddPinRequest
    {
      pinName = name, position = new List<double> { x, y, z }, color = System.Windows.Media.Color.FromRgb(red, 0, 0),
      OnElementSelected = () => log?.Add("+" + name), OnElementUnselected = () => log?.Add("-" + name)
    };

    /// <summary>
    /// Ordered by element id so that index 0 is the pin placed first.
    /// </summary>
    private static FamilyInstance[] Pins(Host host) => new FilteredElementCollector(host.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().OrderBy(p => p.Id.IntegerValue).ToArray();

    [Fact]
    public void PinsAreAddedPaintedSelectedAndRemoved()
    {
      var host = new Host().WithSampleModel();
      var log = new List<string>();
      var done = 0;
      host.Manager.AddPins(new List<AddPinRequest> { Pin("a", 1, 2, 3, log, 255), Pin("b", 4, 5, 6, log, 9) }, Units.Feet, () => done++);
      host.Idle();
      Assert.Equal(1, done);
      var pins = Pins(host);
      Assert.Equal(2, pins.Length);
      Assert.True(pins[0].Point.IsAlmostEqualTo(new XYZ(1, -3, 2)));
      // The sample model's first fill pattern is the one the pins are expected to be filled with.
      var solid = new FilteredElementCollector(host.Doc).OfClass(typeof(FillPatternElement)).First().Id;
      Assert.Equal(solid, host.View3D.GetElementOverrides(pins[0].Id).SurfaceForegroundPatternId);
      Assert.Equal(255, host.View3D.GetElementOverrides(pins[0].Id).SurfaceForegroundPatternColor.Red);
      // The colour also goes onto projection lines, and the overrides are also found in the plan
      // view once it is active.
      Assert.Equal(9, host.View3D.GetElementOverrides(pins[1].Id).ProjectionLineColor.Red);
      host.Activate(host.Plan);
      Assert.Equal(9, host.Plan.GetElementOverrides(pins[1].Id).SurfaceForegroundPatternColor.Red);
      host.Activate(host.View3D);

      host.Manager.SelectPin("a");
      host.Idle();
      Assert.Equal(new[] { pins[0].Id }, host.UIDoc.Selection.GetElementIds());
      // The user selecting pin b by hand counts as a transition, so a is unselected and b is
      // selected. SelectPin(null) then unselects b, which gives the four log entries.
      host.UIDoc.Selection.SetElementIds(new List<ElementId> { pins[1].Id });
      host.Manager.SelectPin(null);
      host.Idle();
      Assert.Empty(host.UIDoc.Selection.GetElementIds());
      Assert.Equal(new[] { "+a", "-a", "+b", "-b" }, log);

      host.Manager.RemovePin("a", () => done++);
      host.Idle();
      Assert.Equal(new[] { pins[1].Id }, Pins(host).Select(p => p.Id));
      host.Manager.RemoveAllPins(() => done++);
      host.Idle();
      Assert.Empty(Pins(host));
      // With no pins left, these two calls complete without waiting for Idle, taking done from 3
      // to 5.
      host.Manager.RemovePin("a", () => done++);
      host.Manager.RemoveAllPins(() => done++);
      Assert.Equal(5, done);
    }

    [Fact]
    public void PositionsGoThroughUnitsAndProjectLocationAreNudgedApartAndNamesAreUnique()
    {
      var host = new Host().WithSampleModel();
      // The project location is moved by (10, 20, 30) and turned a quarter about Z, so the pin
      // positions are expected to pass through this transform.
      host.Doc.ActiveProjectLocation.SetTotalTransform(Transform.CreateTranslation(new XYZ(10, 20, 30)) * Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2));
      // 0.3048, 0.6096 and 0.9144 m are 1, 2 and 3 ft, and both pins are asked for at the same
      // point.
      host.Manager.AddPins(new List<AddPinRequest> { Pin("a", 0.3048, 0.6096, 0.9144), Pin("b", 0.3048, 0.6096, 0.9144) }, Units.Meters, null);
      host.Idle();
      // (1, 2, 3) ft with y up is Revit's (1, -3, 2); a quarter turn about Z gives (3, 1, 2), then moved.
      var pins = Pins(host);
      Assert.True(pins[0].Point.IsAlmostEqualTo(new XYZ(13, 21, 32)));
      // The second pin at the same point is raised by 0.0006 ft so the two do not coincide.
      Assert.True(pins[1].Point.IsAlmostEqualTo(new XYZ(13, 21, 32.0006)));
      // A name already in use throws at the call itself, without any Idle.
      Assert.Throws<ArgumentException>(() => host.Manager.AddPins(new List<AddPinRequest> { Pin("a", 9, 9, 9) }, Units.Meters, null));
    }

    [Fact]
    public void EveryCallCompletesWhenNothingIsPlacedOrTheUserDeletedThePin()
    {
      var host = new Host().WithSampleModel();
      var done = 0;
      // An empty request list still counts one completion.
      host.Manager.AddPins(new List<AddPinRequest>(), Units.Feet, () => done++);
      host.Manager.AddPins(new List<AddPinRequest> { Pin("a", 0, 0, 0), Pin("b", 1, 0, 0), Pin("c", 2, 0, 0) }, Units.Feet, () => done++);
      host.Idle();
      var pins = Pins(host);
      // Pins deleted outside the manager must not stop RemovePin or RemoveAllPins from completing.
      host.Doc.Delete(pins[0].Id);
      host.Doc.Delete(pins[1].Id);
      host.Manager.RemovePin("a", () => done++);
      host.Manager.RemoveAllPins(() => done++);
      host.Idle();
      Assert.Equal(4, done);
      Assert.Empty(Pins(host));
    }

    [Fact]
    public void RequestsMadeFromTwoThreadsAtOnceAreRun()
    {
      var host = new Host().WithSampleModel();
      // In each of the 5000 rounds, a barrier lines up four threads so their SelectPin calls
      // arrive together. Idle must then return the same count of 5 every round.
      for (var i = 0; i < 5000; i++)
      {
        using (var start = new Barrier(4))
        {
          Task.WaitAll(Enumerable.Range(0, 4).Select(t => Task.Run(() => { start.SignalAndWait(); host.Manager.SelectPin(null); })).ToArray());
        }
        Assert.Equal(5, host.Idle());
      }
    }

    [Fact]
    public void SelectionCallbacksFireOnTransitionsOnly()
    {
      var host = new Host().WithSampleModel();
      var log = new List<string>();
      host.Manager.AddPins(new List<AddPinRequest> { Pin("a", 0, 0, 0, log), Pin("b", 1, 0, 0, log) }, Units.Feet, null);
      host.Idle();
      host.Manager.SelectPin("a");
      // Selecting a twice logs only a single "+a".
      host.Manager.SelectPin("a");
      host.Idle();
      host.UIDoc.Selection.SetElementIds(new List<ElementId> { Pins(host)[0].Id, host.Wall.Id });
      // An unknown name clears the whole selection, the wall included, and logs "-a" for the pin
      // that was selected.
      host.Manager.SelectPin("unknown");
      host.Idle();
      Assert.Empty(host.UIDoc.Selection.GetElementIds());
      // Selecting only a non-pin element fires no callback.
      host.UIDoc.Selection.SetElementIds(new List<ElementId> { host.Wall.Id });
      Assert.Equal(new[] { "+a", "-a" }, log);
    }
  }
}
