/*
 * Checks the point pick, which runs on idle. In a 3D view it first asks for a face and sets a work
 * plane on it, then asks for a point and reports it in y-up order in the requested units. A plan
 * view asks only for the point. The Host fake queues object and point picks ahead of time, and a
 * pick with nothing queued comes back cancelled. Each test checks the prompts shown, the cancel
 * count, and that the previous sketch plane is restored with the work plane left hidden.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Xunit;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  public class PickPointTests
  {
    /// <summary>
    /// Both prompts must match the manager's text exactly, because the tests compare the whole
    /// sequence of prompts shown.
    /// </summary>
    private const string FacePrompt = "Please click on a surface to establish a work plane";
    private const string PointPrompt = "Please select a point";

    /// <summary>The sample wall's front face: y = 0, facing -Y.</summary>
    private static Reference FrontFace(Host host) => new Reference(host.Wall, new PlanarFace(
      new Mesh(new[] { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 0, 8), new XYZ(0, 0, 8) }, new[] { 0, 1, 2, 0, 2, 3 }), -XYZ.BasisY, XYZ.Zero));

    /// <summary>
    /// Runs one pick through the callbacks, then drains the idle queue, since the request only runs
    /// inside Host.Idle. point stays null and cancelled counts calls when the pick ends without a
    /// point.
    /// </summary>
    private static (List<string> prompts, List<double> point, int cancelled) Pick(Host host, Units units)
    {
      var prompts = new List<string>();
      List<double> point = null;
      var cancelled = 0;
      host.Manager.PickPoint(units, prompts.Add, () => cancelled++, p => point = p);
      host.Idle();
      return (prompts, point, cancelled);
    }

    [Fact]
    public void PickOnAFaceGivesThePointOnItInMillimetresAndPutsTheWorkPlaneBack()
    {
      var host = new Host().WithSampleModel();
      var previous = host.View3D.SketchPlane;
      host.UIDoc.Selection.QueueObjectPick(FrontFace(host));
      host.UIDoc.Selection.QueuePointPick(new XYZ(3, 0.5, 2));
      var (prompts, point, cancelled) = Pick(host, Units.Millimeters);
      Assert.Equal(new[] { FacePrompt, PointPrompt }, prompts);
      Assert.Equal(0, cancelled);
      // The pick (3, 0.5, 2) ft lands on the face plane y = 0 as (3, 0, 2). In y-up order that is
      // (3, 2, 0), and 3 × 304.8 = 914.4 and 2 × 304.8 = 609.6.
      Assert.Equal(new[] { 914.4, 609.6, 0 }, point, new Tolerance());
      Assert.Same(previous, host.View3D.SketchPlane);
      Assert.False(host.View3D.IsActiveWorkPlaneVisible);

      // A null previous sketch plane must also come back as null, rather than as the temporary
      // face plane.
      host.View3D.SketchPlane = null;
      host.UIDoc.Selection.QueueObjectPick(FrontFace(host));
      host.UIDoc.Selection.QueuePointPick(new XYZ(3, 0.5, 2));
      Assert.NotNull(Pick(host, Units.Feet).point);
      Assert.Null(host.View3D.SketchPlane);
      Assert.False(host.View3D.IsActiveWorkPlaneVisible);
    }

    [Fact]
    public void EscAtEitherPickCancelsAndLeavesThePreviousWorkPlane()
    {
      var host = new Host().WithSampleModel();
      var previous = host.View3D.SketchPlane;
      // Nothing is queued, so the face pick itself is cancelled and the point prompt never shows.
      var atFace = Pick(host, Units.Feet);
      Assert.Equal(new[] { FacePrompt }, atFace.prompts);
      Assert.Null(atFace.point);
      Assert.Equal(1, atFace.cancelled);
      Assert.Same(previous, host.View3D.SketchPlane);

      host.UIDoc.Selection.QueueObjectPick(FrontFace(host));
      var atPoint = Pick(host, Units.Feet);
      Assert.Equal(new[] { FacePrompt, PointPrompt }, atPoint.prompts);
      Assert.Null(atPoint.point);
      Assert.Equal(1, atPoint.cancelled);
      Assert.Same(previous, host.View3D.SketchPlane);
      Assert.False(host.View3D.IsActiveWorkPlaneVisible);
    }

    [Fact]
    public void APlanViewPicksOnlyThePoint()
    {
      var host = new Host().WithSampleModel();
      host.Activate(host.Plan);
      host.UIDoc.Selection.QueuePointPick(new XYZ(3, 4, 0));
      var (prompts, point, cancelled) = Pick(host, Units.Feet);
      Assert.Equal(new[] { PointPrompt }, prompts);
      // No face is asked for in a plan view. Revit (3, 4, 0) ft becomes y-up (3, 0, -4), with
      // Revit Y turned into negated Z.
      Assert.Equal(new[] { 3, 0, -4.0 }, point, new Tolerance());
      Assert.Equal(0, cancelled);
    }

    /// <summary>
    /// Lets Assert.Equal compare double sequences within 1e-6. The constant hash code keeps
    /// near-equal values from being told apart by hashing.
    /// </summary>
    private class Tolerance : IEqualityComparer<double>
    {
      public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-6;
      public int GetHashCode(double d) => 0;
    }
  }
}
