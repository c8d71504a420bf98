/*
 * Holds the cancel flag for an export and sets it when Revit reports a context export as
 * cancelled; code in the same assembly can also set the flag directly.
 */
using TordaTro.Exporter.InputData;
using Autodesk.Revit.DB.Events;

namespace TordaTro.Exporter.Utils
{
    internal class CancelationHandler
    {
        private readonly ExportInputData exportInputData;

        public CancelationHandler(ExportInputData exportInputData)
        {
            this.exportInputData = exportInputData;
            this.exportInputData.UIApplication.Application.ViewsExportedByContext += ViewsExportedByContextCallback;
        }

        public bool IsExportCanceled { get; internal set; }

        void ViewsExportedByContextCallback(object sender, ViewsExportedByContextEventArgs args)
        {
            if (!IsExportCanceled)
            {
                this.IsExportCanceled = args.Status == RevitAPIEventStatus.Cancelled;
                // Unsubscribes on the first event seen while not cancelled, so the statuses of
                // later events are never read.
                this.exportInputData.UIApplication.Application.ViewsExportedByContext -= ViewsExportedByContextCallback;
            }
        }
    }
}
