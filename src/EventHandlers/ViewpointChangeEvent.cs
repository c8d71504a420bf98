/*
 * Applies a stored camera orientation, section box and orthographic zoom to the active 3D view,
 * then calls the optional callback. Execute does nothing when the active view is not 3D. The
 * orientation is set in its own transaction, and only when a viewpoint was given. A second
 * transaction then sets or switches off the section box. The zoom rectangle is applied last,
 * outside any transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TordaTro.EventHandlers
{
	public class ViewpointChangeEvent : IEventHandler
	{
		private ExternalEvent extEvent;

		private ViewOrientation3D viewpoint;

		private BoundingBoxXYZ sectionBox;

		private bool isPerspective = true;

		private double orthographicSize;

		private Action callback;

		internal ViewpointChangeEvent(ViewOrientation3D viewpoint, BoundingBoxXYZ sectionBox, bool isPerspective, double orthographicSize, Action callback = null)
		{
			extEvent = ExternalEvent.Create(this);
			this.viewpoint = viewpoint;
			this.sectionBox = sectionBox;
			this.isPerspective = isPerspective;
			this.orthographicSize = orthographicSize;
			this.callback = callback;
		}

		~ViewpointChangeEvent()
		{
			extEvent.Dispose();
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		public void Execute(UIApplication app)
		{
			UIDocument uidoc = app.ActiveUIDocument;
			Transaction t = new Transaction(uidoc.Document);

			if (uidoc.ActiveView is View3D view)
			{
                if (viewpoint != null)
				{
					t.Start("Changing viewpoint");

					// The crop box is switched on while the projection and orientation change, and
					// it ends up off and hidden whatever its earlier state.
					view.CropBoxActive = true;

					if (isPerspective)
					{
						view.ToggleToPerspective();
					}
					else
					{
						view.ToggleToIsometric();
					}

					view.SetOrientation(viewpoint);

					view.CropBoxActive = false;
					view.CropBoxVisible = false;

					t.Commit();
				}
				t.Start("Changing Section Box");
                // A null section box turns sectioning off, so a viewpoint without clipping clears
                // any existing box.
                if (sectionBox != null)
                {
					view.IsSectionBoxActive = true;
					view.SetSectionBox(sectionBox);
				}
                else
                {
					view.IsSectionBoxActive = false;
                }
				t.Commit();
				// The zoom only applies to orthographic views with a non-zero size;
				// orthographicSize is the half-extent around the view origin along up and right.
				if (!isPerspective && !orthographicSize.Equals(0))
				{
					var doc = app.ActiveUIDocument;

					// min is up-left of the origin and max is down-right; e.g. a size of 2 gives a
					// rectangle 4 wide and 4 tall.
					var min = doc.ActiveView.Origin
						.Add(doc.ActiveView.UpDirection.Multiply(orthographicSize))
						.Subtract(doc.ActiveView.RightDirection.Multiply(orthographicSize));
					var max = doc.ActiveView.Origin
						.Subtract(doc.ActiveView.UpDirection.Multiply(orthographicSize))
						.Add(doc.ActiveView.RightDirection.Multiply(orthographicSize));

					// If no open UIView matches the view, the zoom is skipped.
					doc.GetOpenUIViews()
						.FirstOrDefault(uiView => uiView.ViewId == view.Id)
						?.ZoomAndCenterRectangle(min, max);
                }
                uidoc.RefreshActiveView();

                if (callback != null)
                {
					callback();
                }
                
			}
		}

		public string GetName()
		{
			return "3D Repo Viewpoint Change Event";
		}
	}
}
