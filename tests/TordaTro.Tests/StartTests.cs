/*
 * Checks what the manager reports about the active document: host name, document-change and
 * project-unit events, pin support, the length-unit mapping, and display-style flags and events.
 * The Host fake starts with no document, and each activation of a view in a different document
 * counts as a document change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using repoInterface;
using repoInterface.dataTypes.customTickets;
using Xunit;
using Units = repoInterface.Units;
using View = repoInterface.dataTypes.customTickets.View;

namespace TordaTro.Tests
{
  public class StartTests
  {
    [Fact]
    public void ActivatingAViewFollowsTheActiveDocument()
    {
      var host = new Host();
      var changed = 0;
      // Subscribed before the sample model opens, so opening it counts as the first change.
      host.Manager.ActiveDocumentChanged += (s, e) => changed++;
      host.WithSampleModel();
      Assert.Equal("Revit", host.Manager.HostName);
      Assert.Equal(1, changed);
      Assert.True(host.Manager.SupportsPins);
      Assert.False(host.View3D.IsSectionBoxActive);
      host.Activate(host.Plan);
      // Activating another view of the same document raises no change.
      Assert.Equal(1, changed);

      // The user's section box stays; the model box is fitted to the model, as a clip far above shows.
      host.View3D.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(1, 0, 0), Max = new XYZ(2, 1, 1) });
      host.Activate(host.View3D);
      Assert.True(host.View3D.GetSectionBox().Max.IsAlmostEqualTo(new XYZ(2, 1, 1)));
      // The camera for MoveViewpoint. Its single clip makes the manager rebuild the section box
      // from the model's extent, (0, 0, 0) to (10, 1, 8), in place of the user's box.
      var camera = new Camera { type = "orthographic", position = new List<double> { 0, 0, 0 }, up = new List<double> { 0, 1, 0 }, forward = new List<double> { 0, 0, -1 } };
      var far = new Clip { normal = new List<double> { 0, 1, 0 }, distance = -100, clipDirection = 1 };
      host.Manager.MoveViewpoint(new View { camera = camera, clippingPlanes = new List<Clip> { far } }, Units.Feet);
      host.Idle();
      Assert.True(host.View3D.GetSectionBox().Min.IsAlmostEqualTo(XYZ.Zero));
      Assert.True(host.View3D.GetSectionBox().Max.IsAlmostEqualTo(new XYZ(10, 1, 8)));

      // With the pin family file moved aside, a document opened meanwhile reports no pin support.
      // The file is moved back in finally so later code still finds it.
      var rfa = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "resources", "revitFamilies", "Ticket_Pin.rfa");
      File.Move(rfa, rfa + ".aside");
      try
      {
        var other = host.NewDocument("Other.rvt");
        host.Activate(other.AddElement(new View3D("{3D}")));
        Assert.Equal(2, changed);
        Assert.False(host.Manager.SupportsPins);
      }
      finally
      {
        File.Move(rfa + ".aside", rfa);
      }
      var loaded = host.NewDocument("Loaded.rvt");
      // A document that has loaded the family reports pin support.
      loaded.LoadFamily(rfa, out _);
      host.Activate(loaded.AddElement(new View3D("{3D}")));
      Assert.True(host.Manager.SupportsPins);
    }

    [Fact]
    public void ProjectUnitsFollowTheActiveDocument()
    {
      var host = new Host();
      // With no document open, the units are None.
      Assert.Equal(Units.None, host.Manager.GetProjectUnits());
      host.WithSampleModel();
      var cases = new[]
      {
        (UnitTypeId.Millimeters, Units.Millimeters), (UnitTypeId.Centimeters, Units.Centimeters), (UnitTypeId.Decimeters, Units.Decimeters),
        (UnitTypeId.Meters, Units.Meters), (UnitTypeId.Feet, Units.Feet), (UnitTypeId.FeetFractionalInches, Units.Feet), (UnitTypeId.Inches, Units.Unknown)
      };
      foreach (var (unit, expected) in cases)
      {
        var units = new Autodesk.Revit.DB.Units(UnitSystem.Metric);
        units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(unit));
        host.Doc.SetUnits(units);
        Assert.Equal(expected, host.Manager.GetProjectUnits());
      }

      var seen = new List<Units>();
      host.Manager.ProjectUnitsChanged += (s, e) => seen.Add(e.Units);
      host.Activate(host.NewDocument("Metric1.rvt", UnitSystem.Metric).AddElement(new View3D("{3D}")));
      host.Activate(host.NewDocument("Metric2.rvt", UnitSystem.Metric).AddElement(new View3D("{3D}")));
      // The last case left the sample model on Unknown. So the first metric document raises
      // Millimeters, and the second, with the same units, raises nothing.
      Assert.Equal(new List<Units> { Units.Millimeters }, seen);

      // Two unsaved projects share an empty path but are still two documents.
      host.Activate(host.NewDocument("").AddElement(new View3D("{3D}")));
      host.Activate(host.NewDocument("", UnitSystem.Metric).AddElement(new View3D("{3D}")));
      // The default unit system gives Feet, so each of the two unsaved documents raises its own
      // switch.
      Assert.Equal(new List<Units> { Units.Millimeters, Units.Feet, Units.Millimeters }, seen);
    }

    [Fact]
    public void DisplayStyleChangesAreReportedOnCommit()
    {
      var host = new Host().WithSampleModel();
      var changed = 0;
      host.Manager.DisplayStyleChanged += (s, e) => changed++;
      void SetStyle(DisplayStyle style, Action beforeCommit = null)
      {
        var t = new Transaction(host.Doc);
        t.Start("Display style");
        host.View3D.DisplayStyle = style;
        beforeCommit?.Invoke();
        t.Commit();
      }
      // The change is raised only on Commit, not when the style is set. Setting the same style
      // again raises nothing more.
      SetStyle(DisplayStyle.Shading, () => Assert.Equal(0, changed));
      SetStyle(DisplayStyle.Shading);
      Assert.Equal(1, changed);

      // The Realistic styles block material overrides, and Undefined, Wireframe and HLR block
      // texture export. Every other style allows both.
      var noMaterial = new[] { DisplayStyle.Realistic, DisplayStyle.RealisticWithEdges };
      var noTextures = new[] { DisplayStyle.Undefined, DisplayStyle.Wireframe, DisplayStyle.HLR };
      foreach (DisplayStyle style in Enum.GetValues(typeof(DisplayStyle)))
      {
        SetStyle(style);
        Assert.Equal(Array.IndexOf(noMaterial, style) < 0, host.Manager.CanOverrideMaterial);
        Assert.Equal(Array.IndexOf(noTextures, style) < 0, host.Manager.CanExportTextures);
      }
    }
  }
}
