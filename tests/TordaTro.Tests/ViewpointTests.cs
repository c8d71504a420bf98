/*
 * Checks SaveViewPoint and MoveViewpoint against the Host fake. It covers camera vectors in y-up
 * order and the requested units, orthographic size from the window's zoom corners, the perspective
 * eye and right vector, and clip planes becoming the view's section box. It also checks plan
 * views, which are neither moved nor given a camera. Both calls run on Host.Idle. Save wraps
 * SaveViewPoint and Idle so a test gets the captured viewpoint back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PluginResources.exceptions;
using repoInterface;
using repoInterface.dataTypes.customTickets;
using Xunit;
using Units = repoInterface.Units;
using View = repoInterface.dataTypes.customTickets.View;

namespace TordaTro.Tests
{
  public class ViewpointTests
  {
    private static Viewpoint Save(Host host, Units units)
    {
      Viewpoint saved = null;
      host.Manager.SaveViewPoint(units, v => saved = v);
      host.Idle();
      return saved;
    }

    private static View Ticket(string type, double[] position, double[] up, double[] forward, double size, params Clip[] clips) => new View
    {
      camera = new Camera { type = type, position = position.ToList(), up = up.ToList(), forward = forward.ToList(), size = size },
      clippingPlanes = clips.ToList()
    };

    private static Clip Clip(double x, double y, double z, double distance, int direction) =>
      new Clip { normal = new List<double> { x, y, z }, distance = distance, clipDirection = direction };

    /// <summary>
    /// Flattens a viewpoint, including its perspective flag and clip planes, into one list so that
    /// two viewpoints compare in a single call.
    /// </summary>
    private static List<double> Numbers(Viewpoint v) => v.position.Concat(v.up).Concat(v.right).Concat(v.view_dir)
      .Concat(new[] { v.orthographicSize, v.IsPerspective ? 1 : 0 })
      .Concat(v.clippingPlanes.SelectMany(c => c.normal.Concat(new[] { c.distance, c.clipDirection }))).ToList();

    /// <summary>
    /// Checks the lengths, then compares element by element to 6 decimal places.
    /// </summary>
    private static void Near(IList<double> expected, IList<double> actual)
    {
      Assert.Equal(expected.Count, actual.Count);
      for (var i = 0; i < expected.Count; i++)
      {
        Assert.Equal(expected[i], actual[i], 6);
      }
    }

    [Fact]
    public void SavedViewpointMovedBackToComesBackTheSameInMillimetres()
    {
      var host = new Host().WithSampleModel();
      // The project location's offset must cancel out between save and move for the round trip to
      // match.
      host.Doc.ActiveProjectLocation.SetTotalTransform(Transform.CreateTranslation(new XYZ(100, 50, 0)));
      host.View3D.IsSectionBoxActive = true;
      host.View3D.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(1, 0.25, 1), Max = new XYZ(6, 0.75, 5) });
      var saved = Save(host, Units.Millimeters);
      // An active section box is saved as six planes, one per face.
      Assert.Equal(6, saved.clippingPlanes.Count);

      host.Manager.MoveViewpoint(Ticket("orthographic", new[] { 0, 1000, 5000.0 }, new[] { 0, 1, 0.0 }, new[] { 0, 0, -1.0 }, 1000), Units.Millimeters);
      host.Idle();
      var away = Save(host, Units.Millimeters);
      // After a move with no clip planes, a later save has null clippingPlanes.
      Assert.Null(away.clippingPlanes);
      Assert.Equal(1000, away.orthographicSize, 6);
      Assert.NotEqual(saved.position, away.position);

      var back = new View
      {
        camera = new Camera { type = "orthographic", position = saved.position, up = saved.up, forward = saved.view_dir, size = saved.orthographicSize },
        clippingPlanes = saved.clippingPlanes
      };
      host.Manager.MoveViewpoint(back, Units.Millimeters);
      host.Idle();
      // Moving back with the saved camera and planes must reproduce every saved number.
      Near(Numbers(saved), Numbers(Save(host, Units.Millimeters)));
    }

    [Fact]
    public void OrthographicPositionAndSizeComeFromTheZoomCorners()
    {
      var host = new Host().WithSampleModel(false);
      host.View3D.SetOrientation(new ViewOrientation3D(new XYZ(-20, 0, 0), XYZ.BasisZ, XYZ.BasisX));
      host.Activate(host.View3D);
      // The zoom corners (0, 3, 1) and (0, -5, 7) centre on Revit (0, -1, 4), which is y-up (0, 4,
      // 1). The height along the up axis Z is 7 − 1 = 6, and half of that gives the size 3.
      host.UIDoc.OpenUIView(new UIView(host.View3D.Id, new Rectangle(0, 0, 64, 48), new XYZ(0, 3, 1), new XYZ(0, -5, 7)));
      var saved = Save(host, Units.Feet);
      Assert.False(saved.IsPerspective);
      Near(new[] { 0, 4, 1.0 }, saved.position);
      Assert.Equal(3, saved.orthographicSize, 9);
    }

    [Fact]
    public void PerspectiveCameraAlongXKeepsItsEyeAndGetsRightFromForwardAndUp()
    {
      var host = new Host().WithSampleModel();
      // The eye (1, 2, 3) becomes y-up (1, 3, -2), forward X stays (1, 0, 0) and up Z becomes (0,
      // 1, 0). Right is forward × up, which is (0, 0, 1).
      host.View3D.SetOrientation(new ViewOrientation3D(new XYZ(1, 2, 3), XYZ.BasisZ, XYZ.BasisX));
      host.View3D.ToggleToPerspective();
      var saved = Save(host, Units.Feet);
      Assert.True(saved.IsPerspective);
      Near(new[] { 1, 3, -2.0 }, saved.position);
      Near(new[] { 1, 0, 0.0 }, saved.view_dir);
      Near(new[] { 0, 1, 0.0 }, saved.up);
      Near(new[] { 0, 0, 1.0 }, saved.right);
      Assert.Equal(0, saved.orthographicSize);
    }

    [Fact]
    public void AxisAlignedClipsCutTheSectionBoxAndARotatedClipThrowsAfterTheMove()
    {
      var host = new Host().WithSampleModel();
      var camera = new[] { new[] { 5, 4, 20.0 }, new[] { 0, 1, 0.0 }, new[] { 0, 0, -1.0 } };
      // The X clip cuts the box to X ≥ 3, and the first Y clip, which is Revit Z, cuts it to Z ≤
      // 4. The rest of the expected box is the model's own extent.
      host.Manager.MoveViewpoint(Ticket("perspective", camera[0], camera[1], camera[2], 0, Clip(0, 1, 0, -4, 1), Clip(1, 0, 0, -3, -1), Clip(0, 1, 0, 2, -1)), Units.Feet);
      host.Idle();
      var box = host.View3D.GetSectionBox();
      Assert.True(host.View3D.IsSectionBoxActive);
      Near(new[] { 3, 0, 0.0, 10, 1, 4 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z });
      Assert.True(host.View3D.IsPerspective);

      // The clip normal (0.6, 0, 0.8) is not along an axis, so the call throws. The camera move
      // still runs on Idle: the eye (1, 2, 3) gives the origin (1, -3, 2), and the view turns
      // orthographic.
      Assert.Throws<RotatedClipException>(() => host.Manager.MoveViewpoint(Ticket("orthographic", new[] { 1, 2, 3.0 }, camera[1], camera[2], 4, Clip(0.6, 0, 0.8, -2, 1)), Units.Feet));
      host.Idle();
      Assert.False(host.View3D.IsPerspective);
      Near(new[] { 1, -3, 2.0 }, new[] { host.View3D.Origin.X, host.View3D.Origin.Y, host.View3D.Origin.Z });
    }

    [Fact]
    public void APlanViewSavesAnEmptyViewpointAndIsNotMoved()
    {
      var host = new Host().WithSampleModel();
      host.Activate(host.Plan);
      // A plan view takes no camera, so the move changes nothing and Idle returns 0.
      host.Manager.MoveViewpoint(Ticket("perspective", new[] { 5, 4, 20.0 }, new[] { 0, 1, 0.0 }, new[] { 0, 0, -1.0 }, 0), Units.Feet);
      Assert.Equal(0, host.Idle());
      var saved = Save(host, Units.Feet);
      Assert.Null(saved.position);
      Assert.Null(saved.clippingPlanes);
    }
  }
}
