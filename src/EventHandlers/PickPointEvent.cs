/*
 * Lets the user pick a point in the active view and reports it in 3D Repo coordinates. In a 3D
 * view, Execute first asks the user to click a planar face and installs a temporary sketch plane
 * built from that face as the view's work plane, so the point pick has a plane to land on.
 * SetWorkplane then puts the previous plane back. instructionUpdate tells the UI what to ask at
 * each step. callback receives the point as [x, y, z], and onCancelled runs when a pick fails or
 * is cancelled.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TordaTro.EventHandlers;
using TordaTro.helper;
using repoInterface;
using Units = repoInterface.Units;

namespace TordaTro.eventHandlers
{
	class PickPointEvent : IEventHandler
	{
		private readonly Action<List<double>> callback;
		private readonly Action<string> instructionUpdate;
		private readonly Action onCancelled;
		private readonly Units units;
		/// <summary>
		/// Set once a temporary plane has been committed; Execute restores the earlier plane only
		/// when this is true.
		/// </summary>
		private bool workPlaneSet;
#pragma warning disable
		internal ExternalEvent extEvent;
#pragma warning restore

		internal PickPointEvent(Units units, Action<string> instructionUpdate, Action onCancelled, Action<List<double>> callback)
		{
			extEvent = ExternalEvent.Create(this);
			this.units = units;
			this.callback = callback;
			this.onCancelled = onCancelled;
			this.instructionUpdate = instructionUpdate;
		}

		private SketchPlane EstablishWorkingPlane(UIDocument uIDocument)
        {
			instructionUpdate("Please click on a surface to establish a work plane");
			Document document = uIDocument.Document;
			Transaction transaction = new Transaction(document);
			try
			{
				// PickObject throws when the user cancels, and the catch below rethrows that
				// exception to Execute.
				Reference reference = uIDocument.Selection.PickObject(ObjectType.Face, "Please select a planar face to define a temporary work plane");
				uIDocument.RefreshActiveView();
				Element e = document.GetElement(reference.ElementId);

				// Obtain the sketch plane of the face
				if (e != null)
				{
					PlanarFace geomObj = e.GetGeometryObjectFromReference(reference) as PlanarFace;
					if (geomObj != null)
					{
						Plane geomPlane = Plane.CreateByNormalAndOrigin(geomObj.FaceNormal, geomObj.Origin);
						transaction.Start("Temporarily set work plane to pick point in 3D");

						// The current plane is read before it is replaced, so it can be returned
						// and restored later.
						SketchPlane previousSketchPlane = uIDocument.ActiveView.SketchPlane;
						SketchPlane tempSketchPlane = SketchPlane.Create(document, geomPlane);
						uIDocument.ActiveView.SketchPlane = tempSketchPlane;
						uIDocument.ActiveView.ShowActiveWorkPlane();
						workPlaneSet = true;

						transaction.Commit();
						uIDocument.RefreshActiveView();

						// Return previous plane for caller to reset when done
						return previousSketchPlane;
					}
				}
			}
			catch (Exception e)
			{
				// The transaction only needs rolling back if it was started; a failure during the
				// face pick happens before Start.
				if (transaction.GetStatus() == TransactionStatus.Started)
				{
					transaction.RollBack();
				}
				throw e;
			}
			// Reached when the element is missing or the picked face is not planar; the view's
			// plane is left unchanged.
			return null;
		}

		private void PickPoint(UIDocument uIDocument)
		{
            try
            {
				instructionUpdate("Please select a point");
				// Snaps to endpoints and intersections; the point is picked in Revit internal
				// coordinates and converted with units and the document before it is reported.
				XYZ picked = uIDocument.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections, "Please select a point on the working plane");
				XYZ point = XYZHelper.PointTo3DRepo(units, picked, uIDocument.Document);
				List<double> pointRepo = new List<double>() { point.X, point.Y, point.Z };
				callback(pointRepo);
			}
			catch (Exception e)
            {
				// A cancelled point pick is reported here and not rethrown, so Execute still goes
				// on to restore the work plane.
				onCancelled();
            }
			
		}

		private void SetWorkplane(UIDocument uIDocument, SketchPlane plane)
        {
			Transaction transaction = new Transaction(uIDocument.Document);
			transaction.Start("Undo the temporary work plane");
			uIDocument.ActiveView.SketchPlane = plane;
			uIDocument.ActiveView.HideActiveWorkPlane();
			transaction.Commit();
			uIDocument.RefreshActiveView();
		}
		public void Execute(UIApplication app)
		{
			UIDocument uIDocument = app.ActiveUIDocument;
			SketchPlane prevPlane = null;
			bool is3d = false;
			if (uIDocument.Document.ActiveView is View3D)
			{
				is3d = true;
			}
			try
			{
				if (is3d)
				{
					prevPlane = EstablishWorkingPlane(uIDocument);
				}
				PickPoint(uIDocument);
			}
			catch (Exception e)
			{
				// Failures while setting up the work plane, including a cancelled face pick, end
				// here, and no point is reported.
				onCancelled();
			}
			// Restores the plane even after a cancelled pick, so the temporary plane does not stay
			// active; a view that had no plane gets none back.
			if (workPlaneSet)
			{
				SetWorkplane(uIDocument, prevPlane);
			}
		}
		public string GetName()
		{
			return "3D Repo Pick Point Event";
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		~PickPointEvent()
		{
			extEvent.Dispose();
		}
	}
}
