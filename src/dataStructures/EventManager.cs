/*
 * Wraps each Revit-side request (screenshot, viewpoint change or capture, model export, pin
 * placement, element removal, point picking, element selection) in a lambda handed to one shared
 * EventTrigger through AddTask. Each lambda builds its handler object only when the trigger runs
 * it and then calls Raise on it. Results go back through the callbacks the caller passed in.
 * Export handlers are also kept in a set from just before they are raised until their completion
 * callback runs, which lets CancelExport reach every export still in flight.
 */
using System;
using System.Collections.Generic;
using Color = System.Windows.Media.Color;
using Autodesk.Revit.DB;
using PluginResources.dataStructures;
using TordaTro.eventHandlers;
using TordaTro.EventHandlers;
using repoInterface;
using Units = repoInterface.Units;

namespace TordaTro.dataStructures
{
    /// <summary>
    /// This class keeps track of all added events and queue these events to the revit main thread
    /// </summary>
    class EventManager
    {
        //keep a reference to trigger so that we don't create an instance for every event
        readonly EventTrigger trigger;
        //keep a set of active exportEvents so that we can cancel them if requested.
        HashSet<ExportModelEvent> exportModelEvents = new HashSet<ExportModelEvent>();

        internal EventManager()
        {
            trigger = new EventTrigger();
        }

        internal void GetScreenshot(Action<string> callBackWithFilePath)
        {
            // The handler is built inside the lambda, not here, so both its creation and Raise
            // happen when the trigger runs the task rather than when GetScreenshot is called;
            // every method below follows the same pattern.
            trigger.AddTask(() =>
            {
                var handler = new ScreenshotRequestHandler(callBackWithFilePath);
                handler.Raise();
            });
        }

        internal void SetViewpoint(ViewOrientation3D vp, BoundingBoxXYZ bbox, bool isPerspective, double orthographicSize)
        {
            trigger.AddTask(() =>
            {
                var handler = new ViewpointChangeEvent(vp, bbox, isPerspective, orthographicSize, null);
                handler.Raise();
            });
        }

        internal void SaveViewPoint(Units units, Action<Viewpoint> action)
        {
            trigger.AddTask(() =>
            {
                var handler = new ViewPointRequestHandler(units, action);
                handler.Raise();
            });
        }


        internal void ExportToFile(ExportOptions exportOptions, int levelOfDetail, Action<float> progressUpdate, Action<string> progressMsgUpdate, Action<ExportResults, RepoWebClientException> cb)
        {
            trigger.AddTask(() =>
            {
                // Declared as null first so that the completion lambda can capture the variable
                // and later remove this exact instance from the set.
                ExportModelEvent exportEvent = null;
                exportEvent = new ExportModelEvent(exportOptions, levelOfDetail, progressUpdate, progressMsgUpdate, (ExportResults results, RepoWebClientException ex) =>
                {
                    cb(results, ex);
                    // Removal comes after cb, so the event is still in the set, and still
                    // reachable by CancelExport, while cb runs.
                    this.exportModelEvents.Remove(exportEvent);
                });
                // Added before Raise, so the export is already registered for cancellation when
                // its work starts.
                this.exportModelEvents.Add(exportEvent);
                exportEvent.Raise();
            });
        }

        internal void AddPins(List<Tuple<XYZ, Color>> pins, FamilySymbol fs, Action<List<FamilyInstance>> cb)
        {
            trigger.AddTask(() =>
            {
                var handler = new AddPinsEvent(pins, fs, cb);
                handler.Raise();
            });
        }

        internal void RemoveElements(List<ElementId> elements, Action onComplete)
        {
            trigger.AddTask(() =>
            {
                var handler = new RemoveElementsEvent(elements, onComplete);
                handler.Raise();
            });
        }

        internal void PickPoint(
            Units units,
            Action<string> instruction,
            Action onCancelled,
            Action<List<double>> cb)
        {
            trigger.AddTask(() =>
            {
                  var handler = new PickPointEvent(units, instruction, onCancelled, cb);
                handler.Raise();
            });
        }


        internal void SelectElement(ElementId instance)
        {
            trigger.AddTask(() =>
            {
                var selectElementEvent = new SelectElementEvent(instance);
                selectElementEvent.Raise();
            });
        }

        internal void CancelExport()
        {
            // Reaches only exports still registered; finished exports have already removed
            // themselves through their completion callback.
            foreach(var e in exportModelEvents)
            {
                e.CancelExport();
            }
            // After clearing, a late completion callback's Remove finds nothing and leaves the set
            // unchanged.
            exportModelEvents.Clear();
        }
    }
}
