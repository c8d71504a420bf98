/*
 * Exports each queued view through a Revit CustomExporter, then writes everything collected to one
 * file at destPath. 3D views go to one exporter with an ExportContext, and all other views go to a
 * second exporter with an ExportContext2D. Each exporter is built the first time it is needed.
 * Both contexts share the same node and material collectors, so results from every view gather in
 * one place. Revit's ProgressChanged event is hooked only while ExportModel runs, and it is turned
 * into one overall progress value across views that never goes down. Cancelling sets a shared flag
 * that stops the loop before the next view and skips writing the file.
 */
using System;
using System.Linq;
using RepoFileExporter;
using TordaTro.Exporter.Collectors;
using TordaTro.Exporter.Collectors.MaterialCollectors;
using TordaTro.Exporter.InputData;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using repoInterface;

namespace TordaTro.Exporter
{
    internal class Exporter
    {
        #region Private Fields

        /// <summary>
        /// Only Revit progress events whose caption contains this text move the progress value.
        /// </summary>
        private const string progressOperationName = "Exporting";
        private readonly ExportInputData exportInputData;
        private readonly string destPath;
        private readonly Action<float> progressValueUpdate;
        private readonly Action<string> progressMsgUpdate;
        private CustomExporter customExporter3D;
        private CustomExporter customExporter2D;
        /// <summary>
        /// Shared by both export contexts, so nodes from 3D and 2D views land in the same
        /// collector.
        /// </summary>
        private TotalNodesCollector totalNodesCollector;
        private MaterialsCollector materialsCollection;

        // in order to provide a monotonically incremental progress while exporting
        // more than one view, we keep a series of class members
        private float totalPercentage;
        /// <summary>
        /// Views fully exported so far; each one adds a full 100 to the progress numerator.
        /// </summary>
        private int viewsExported;
        /// <summary>
        /// Highest value already reported, kept so progress never moves backwards.
        /// </summary>
        private float maxPercentageReached;

        #endregion

        public Exporter(ExportInputData exportInputData, string destPath, Action<float> progressValueUpdate,
            Action<string> progressMsgUpdate)
        {
            this.exportInputData = exportInputData;
            this.destPath = destPath;
            this.progressValueUpdate = progressValueUpdate;
            this.progressMsgUpdate = progressMsgUpdate;
            totalNodesCollector = new TotalNodesCollector(exportInputData.RepoExporter, exportInputData.DestinationUnits);
            materialsCollection = new MaterialsCollector(exportInputData);
        }

        private CustomExporter GetCustomExporter(View view)
        {
            if (view is View3D)
            {
                // Built on first use and reused for every later 3D view.
                if (customExporter3D == null)
                {
                    customExporter3D =
                        new CustomExporter(exportInputData.ActiveDocument,
                            new ExportContext(exportInputData, totalNodesCollector, materialsCollection))
                        {
                            ShouldStopOnError = true
                        };
                }

                return customExporter3D;
            }

            if (customExporter2D == null)
            {
                customExporter2D =
                    new CustomExporter(exportInputData.ActiveDocument,
                        new ExportContext2D(exportInputData, totalNodesCollector, materialsCollection))
                    {
                        ShouldStopOnError = true,
                        Export2DGeometricObjectsIncludingPatternLines = true,
                        Export2DIncludingAnnotationObjects = true,
                        IncludeGeometricObjects = true
                    };
            }

            return customExporter2D;
        }

        internal void CancelExport()
        {
            // Only raises the flag; the loop checks it before each view, so the view being
            // exported still finishes.
            exportInputData.CancelationHandler.IsExportCanceled = true;
        }

        public void ExportModel()
        {
            try
            {
                exportInputData.ActiveDocument.Application.ProgressChanged += ProgressChangedCallback;
                // Each view counts as 100, so 3 queued views give 300.
                totalPercentage = 100 * exportInputData.ViewsLeftToExport;
                while (exportInputData.ViewsLeftToExport > 0 && !exportInputData.CancelationHandler.IsExportCanceled)
                {
                    View view = exportInputData.GetTopViewToExport();
                    CustomExporter exporter = GetCustomExporter(view);
                    progressMsgUpdate("Exporting " + view.Name);
                    // The view leaves the queue only after Export returns, so if Export throws it
                    // stays at the top.
                    exporter.Export(view);
                    exportInputData.DequeueView();
                    ++viewsExported;
                }

                if (exportInputData.CancelationHandler.IsExportCanceled)
                {
                    // Thrown before writing, so a cancelled export produces no file.
                    throw new Exception("Exporting was cancelled by the user");
                }

                progressMsgUpdate("Writing to file...");
                exportInputData.RepoExporter.ExportToFile(destPath);
            }
            finally
            {
                // Removed in finally so the handler never outlives this call, even when an export
                // throws.
                exportInputData.ActiveDocument.Application.ProgressChanged -= ProgressChangedCallback;
            }
        }

        private void ProgressChangedCallback(object sender, ProgressChangedEventArgs args)
        {
            if (args.Caption.Contains(progressOperationName))
            {
                // Example: with 2 views, the first finished and Revit at position 50, this gives
                // (100 + 50) / 200 = 0.75.
                float currentPercentage = ((viewsExported * 100) + args.Position) / totalPercentage;
                if (currentPercentage >= maxPercentageReached)
                {
                    progressValueUpdate(currentPercentage);
                    maxPercentageReached = currentPercentage;
                }
            }
        }
    }
}
