/*
 * Exports the model in the active 3D view to a file at the destination path, using the options
 * captured at construction. After Raise, Execute turns the chosen 2D view ids into Revit views,
 * builds the export input data and runs the exporter synchronously on Revit's thread. Each outcome
 * reaches the callback once. Success gives (null, null). A failure, or an active view that is not
 * 3D, gives a RepoWebClientException. CancelExport forwards to the exporter built by the latest
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PluginResources.dataStructures;
using repoInterface;
using TordaTro.Exporter;
using TordaTro.Exporter.InputData;
using Units = repoInterface.Units;
using ExportOptions = PluginResources.dataStructures.ExportOptions;

namespace TordaTro.EventHandlers
{
	/// <summary>
	/// This class is used to export the model from Revit into a RepoFile
	/// </summary>
	public class ExportModelEvent : IEventHandler
	{
		private ExternalEvent extEvent;

		private Exporter.Exporter exporter;

		private string destinationPath;

		/// <summary>
		/// The initial values of units and levelOfDetail are overwritten by the constructor.
		/// </summary>
		private Units units = Units.Meters;

		private int levelOfDetail = 8;

		private bool exportTextures;

		private bool canOverrideMaterial = true;

		private Action<float> progressUpdate;

		private Action<string> progressMsgUpdate;

		private Action<ExportResults, RepoWebClientException> callback;

		private List<Exportable2DView> exportable2DViews;

		internal ExportModelEvent(ExportOptions exportOptions, int levelOfDetail, Action<float> progressUpdate, Action<string> progressMsgUpdate, Action<ExportResults, RepoWebClientException> callback)
		{
			this.destinationPath = exportOptions.DestPath;
			this.units = exportOptions.Units;
			this.exportTextures = exportOptions.ExportTextures;
			this.canOverrideMaterial = exportOptions.CanOverrideMaterial;
			this.exportable2DViews = exportOptions.Exportable2DViews;
			this.levelOfDetail = levelOfDetail;
			this.progressUpdate = progressUpdate;
			this.progressMsgUpdate = progressMsgUpdate;
			this.callback = callback;
			extEvent = ExternalEvent.Create(this);
		}

		~ExportModelEvent()
		{
			extEvent.Dispose();
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		public void Execute(UIApplication app)
		{
			try
			{
				UIDocument uidoc = app.ActiveUIDocument;
				// create a new input data
				if (uidoc.ActiveView is View3D)
				{
					// exportable 2D views
					List<View> exportable2DViewsRevit = new List<View>();
					// An id that no longer resolves to a view, such as a deleted or non-view
					// element, is skipped, and the export goes on with the remaining views.
					foreach (Exportable2DView exportable2DView in exportable2DViews)
					{
						var viewElem = new ElementId(exportable2DView.Id);
						View view = uidoc.Document.GetElement(viewElem) as View;
						if (view != null)
						{
							exportable2DViewsRevit.Add(view);
						}
					}
					ExportInputData exportData = new ExportInputData(
						uidoc,
						exportable2DViewsRevit,
						units, levelOfDetail, exportTextures, canOverrideMaterial);
					exporter = new Exporter.Exporter(exportData, destinationPath, progressUpdate, progressMsgUpdate);
					exporter.ExportModel();
					callback(null, null);
				}
				else
				{
					callback(null, new RepoWebClientException("Active 3D View not found"));
				}
			}
			catch (RepoWebClientException e)
			{
				callback(null, e);
			}
			catch (Exception e)
			{
				// Any other exception is reduced to its message, so the callback only ever
				// receives a RepoWebClientException.
				callback(null, new RepoWebClientException(e.Message));
			}
		}

		public string GetName()
		{
			return "3D Repo Export Model Event";
		}

		internal void CancelExport()
		{
			// Precondition: Execute must already have created an exporter, because the field is
			// null until then.
			exporter.CancelExport();
		}
	}
}
