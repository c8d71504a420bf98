/*
 * Declares what the panel asks of the host. The capability flags let the panel check support
 * before calling. Operations that touch the model or the view report through callbacks, while the
 * project units, the 2D view list and the clash queries return their values directly. Positions
 * and distances travel in the Units passed with each call.
 */
using System;
using System.Collections.Generic;
using PluginResources.dataStructures;
using repoInterface.dataTypes.customTickets;
using View = repoInterface.dataTypes.customTickets.View;

namespace repoInterface
{
  /// <summary>
  /// What the issue-tracking panel asks of the host program: pins, viewpoints, screenshots,
  /// project units and export.
  /// </summary>
  public interface IProgramInteractionManager
  {
    string HostName { get; }
    bool CanOverrideMaterial { get; }
    bool CanExportTextures { get; }
    bool CanExport2DViews { get; }
    bool SupportsClashSync { get; }
    bool IsExporting { get; set; }
    bool SupportsLevelOfDetail { get; }
    bool HasRotatedClipPlaneSupport { get; }
    bool SupportsPins { get; }

    event EventHandler<ProjectUnitsChangedEventArgs> ProjectUnitsChanged;
    event EventHandler ActiveDocumentChanged;
    event EventHandler DisplayStyleChanged;

    /// <summary>
    /// Prompts go to instructionUpdate, and the picked point arrives as a list of values in the
    /// given units.
    /// </summary>
    void PickPoint(Units units, Action<string> instructionUpdate, Action onCancelled, Action<List<double>> onComplete);

    void RemoveAllPins(Action onComplete);
    void RemovePin(string pinName, Action onComplete);
    void SelectPin(string pinName);
    void AddPins(List<AddPinRequest> pinInfo, Units units, Action onComplete);

    void GetScreenshot(Action<string> callBackWithFilePath);

    void MoveViewpoint(View view, Units units);
    void SaveViewPoint(Units units, Action<Viewpoint> callback);

    Units GetProjectUnits();

    /// <summary>
    /// cb receives the results and an exception; the example treats a null exception as success.
    /// </summary>
    void ExportToFile(ExportOptions exportOpts, Action<float> progressUpdate, Action<string> progressMsgUpdate, Action<ExportResults, Exception> cb);
    void CancelExport();
    List<Exportable2DView> GetExportable2DViews();

    /// <summary>
    /// These clash members go with SupportsClashSync.
    /// </summary>
    string GetSelectedClashReport();
    List<string> GetClashReports();
    List<Clash> GetClashesFromReport(string reportName, Units units);
    void UpdateClashes(string reportName, List<Clash> updatedClashes);
    View GetClashViewpoint(Clash clash, Units units);
  }
}
