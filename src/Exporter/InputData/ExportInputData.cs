/*
 * Holds the settings and shared state for one export run, taken from the active UI document and
 * the chosen options. The constructor queues the active view first, then each 2D view in the given
 * order. Callers read the head with GetTopViewToExport and remove it with DequeueView when it is
 * done, so a view stays at the front until it is dequeued.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TordaTro.Exporter.Utils;
using AbstractDataExporter = RepoFileExporter.AbstractDataExporter;
using BIMDataExporter = RepoFileExporter.BIMDataExporter;
using Units = repoInterface.Units;

namespace TordaTro.Exporter.InputData
{
    internal class ExportInputData
    {
        public ExportInputData(UIDocument activeUIDocument, List<View> views2DToExport, Units destUnits, int levelOfDetail,
            bool exportTextures, bool canOverrideMaterial)
        {
            UIApplication = activeUIDocument.Application;
            ActiveDocument = activeUIDocument.Document;
            ActiveView = activeUIDocument.ActiveGraphicalView;
            DestinationUnits = destUnits;
            LevelOfDetail = levelOfDetail;
            ExportTextures = exportTextures;
            CanOverrideMaterial = canOverrideMaterial;
            RepoExporter = new BIMDataExporter();
            RevitVersionNumber = ActiveDocument.Application.VersionNumber;

            viewsToExport = new Queue<View>();

            // The active view always goes first, so the count starts one above the list size; two
            // 2D views give 3.
            viewsToExport.Enqueue(ActiveView);
            foreach (View view in views2DToExport)
            {
                viewsToExport.Enqueue(view);
            }

            // Created last, so the handler receives this object after every property and the queue
            // are filled.
            CancelationHandler = new CancelationHandler( this);
        }

        public UIApplication UIApplication { get; }

        public Document ActiveDocument { get; }

        public View ActiveView { get; set; }

        public Units DestinationUnits { get; }

        public int LevelOfDetail { get; }

        public bool ExportTextures { get; }

        public bool CanOverrideMaterial { get; set; }

        public AbstractDataExporter RepoExporter { get; }

        public string RevitVersionNumber { get; }

        public CancelationHandler CancelationHandler { get; }
        /// <summary>
        /// Returns null on an empty queue rather than letting Peek throw; it never removes, so
        /// repeated calls return the same view.
        /// </summary>
        internal View GetTopViewToExport()
        {
            if (ViewsLeftToExport <= 0)
            {
                return null;
            }

            return viewsToExport.Peek();
        }

        /// <summary>
        /// Queue.Dequeue throws on an empty queue, so call this only while ViewsLeftToExport is
        /// above zero.
        /// </summary>
        internal void DequeueView()
        {
            viewsToExport.Dequeue();
        }
        
        internal int ViewsLeftToExport => viewsToExport.Count;

        private readonly Queue<View> viewsToExport;
    }
}
