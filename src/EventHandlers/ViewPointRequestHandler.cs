/*
 * Reads the camera of the active 3D view and reports it to the callback as a Viewpoint in 3D Repo
 * coordinates and units. Execute converts forward, up and eye position with XYZHelper and reads
 * the perspective parameter to pick the projection mode. For orthographic views, position and size
 * come from the zoom rectangle of the matching open UIView. When the section box is active,
 * DetermineClipPlanes turns its six faces into clipping planes. A non-3D view, or any exception
 * (which also shows an error), yields an empty Viewpoint, so the callback is called once per
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using repoInterface;
using TordaTro.EventHandlers;
using TordaTro.helper;
using PluginResources;
using Units = repoInterface.Units;

namespace TordaTro.eventHandlers
{
	internal class ViewPointRequestHandler : IEventHandler
	{
		private Units units;

		private Action<Viewpoint> callback;

		internal ExternalEvent extEvent;

		internal ViewPointRequestHandler(Units units, Action<Viewpoint> callback)
		{
			extEvent = ExternalEvent.Create(this);
			this.units = units;
			this.callback = callback;
		}

		~ViewPointRequestHandler()
		{
			extEvent.Dispose();
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		public void Execute(UIApplication app)
		{
    		var doc = app.ActiveUIDocument.Document;

			Viewpoint result = null;

			try
			{
				if (!(app.ActiveUIDocument.Document.ActiveView is View3D view3D))
				{
					callback(new Viewpoint());
					return;
				}

				var vpInfo = view3D.GetOrientation();
				var forward = XYZHelper.VectorTo3DRepo(vpInfo.ForwardDirection, doc);
				var up = XYZHelper.VectorTo3DRepo(vpInfo.UpDirection, doc);
				var position = XYZHelper.PointTo3DRepo(units, vpInfo.EyePosition, doc);
				// Right is forward × up of the converted vectors; the axis swap is a rotation, so it
				// needs no further conversion.
				var right = forward.CrossProduct(up);

				var projectionModeParam = view3D.get_Parameter(BuiltInParameter.VIEWER_PERSPECTIVE);

				// The view counts as perspective when the parameter is missing or has no value.
				var isPerspective = true;

				if (projectionModeParam != null && projectionModeParam.HasValue)
				{
					// value 1 is perspective, 0 is orthographic
					isPerspective = projectionModeParam.AsInteger() == 1;
				}

				var orthographicSize = 0d;

				// In orthographic mode, the eye position is replaced by the centre of the visible
				// zoom rectangle.
				if (!isPerspective)
                {
					// Get UIView from 3d View
					var uiView = app.ActiveUIDocument.GetOpenUIViews()
						.FirstOrDefault(t => t.ViewId == view3D.Id);

					// Orthographic Zoom
					var corners = uiView.GetZoomCorners();
					// The two zoom corners are opposite corners of the visible area, in model
					// coordinates.
					var minCorner = corners[0];
					var maxCorner = corners[1];

					var middleX = (minCorner.X + maxCorner.X) / 2;
					var middleY = (minCorner.Y + maxCorner.Y) / 2;
					var middleZ = (minCorner.Z + maxCorner.Z) / 2;
					var middleCorner = new XYZ(middleX, middleY, middleZ);

					position = XYZHelper.PointTo3DRepo(units, middleCorner, doc);

					// position of middle corner should be the focal point of the viewpoint
					var forwardVector = minCorner.Subtract(maxCorner);

					// Half the diagonal times the sine of its angle to the right direction gives
					// half the visible height, in feet; e.g. a diagonal of 10 at 30 degrees gives
					// 5 × 0.5 = 2.5, which FromFoot converts below.
					orthographicSize = minCorner.DistanceTo(maxCorner)
						/ 2 * Math.Sin(forwardVector.AngleTo(view3D.RightDirection));
				}

				result = new Viewpoint
				{
					position = new List<double> { position.X, position.Y, position.Z },
					up = new List<double> { up.X, up.Y, up.Z },
					right = new List<double> { right.X, right.Y, right.Z },
					view_dir = new List<double> { forward.X, forward.Y, forward.Z },
					IsPerspective = isPerspective,
					clippingPlanes = view3D.IsSectionBoxActive ? DetermineClipPlanes(view3D.GetSectionBox(), doc) : null,
					orthographicSize = Utility.FromFoot(units, orthographicSize)
				};
			}
			catch (Exception e)
			{
				Utility.ShowError("Failed to save viewpoint: " + e.Message);
				result = new Viewpoint();
			}

			callback(result);

		}

		private List<Clip> DetermineClipPlanes(BoundingBoxXYZ clipbox, Document currentDoc)
		{
			XYZ Min = clipbox.Min;
			XYZ Max = clipbox.Max;
			XYZ MinMaxZ = new XYZ(Min.X, Min.Y, Max.Z);
			XYZ MinMaxY = new XYZ(Min.X, Max.Y, Min.Z);
			XYZ MaxMinY = new XYZ(Max.X, Min.Y, Max.Z);
			XYZ MaxMinZ = new XYZ(Max.X, Max.Y, Min.Z);
			List<Clip> Planes = new List<Clip>();

			// The triples lie on the faces of the box, in this order: minimum Y, minimum X,
			// maximum Y, maximum Z, maximum X, minimum Z. Each triple uses the box's local
			// corners.
			XYZ[][] planePoints = new XYZ[][]
			{
				new XYZ[] { Min, MinMaxZ, MaxMinY },
				new XYZ[] { Min, MinMaxZ, MinMaxY },
				new XYZ[] { MinMaxY, MaxMinZ, Max },
				new XYZ[] { MinMaxZ, MaxMinY, Max },
				new XYZ[] { MaxMinY, Max, MaxMinZ },
				new XYZ[] { Min, MinMaxY, MaxMinZ}
			};

			int Direction = -1;  // -1 is inward, 1 is outward

			foreach (var points in planePoints)
			{
				// Compute the normal vector using two vectors
				var vec1 = points[1] - points[0];
				var vec2 = points[2] - points[0];
				// The normal is the cross product of two edges from the first corner, so its sign
				// depends on the corner order in each triple.
				var norm = vec1.CrossProduct(vec2).Normalize();

				//Transform by transormation matrix 
				norm = clipbox.Transform.OfVector(norm).Normalize();
				norm = XYZHelper.VectorTo3DRepo(norm, currentDoc).Normalize();

				//Calculate distance 
				var distance = -XYZHelper.PointTo3DRepo(units, clipbox.Transform.OfPoint(points[0]), currentDoc).DotProduct(norm);

				var clip = new Clip
				{
					clipDirection = Direction,
					distance = distance,
					normal = new List<double> { norm.X, norm.Y, norm.Z },
				};

				// Direction alternates across the six planes in list order, starting at -1.
				Direction = -Direction;

				Planes.Add(clip);
			}
			return Planes;
		}

		public string GetName()
		{
			return "3D Repo get active viewpoint request handler";
		}
	}
}
