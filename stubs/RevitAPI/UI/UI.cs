// Stand-in for Revit's API (Autodesk.Revit.UI: the application, documents, views, external events,
// selection and dialogs); it is not Revit. The host drives it: it activates views, queues picks and
// runs the idle loop that executes raised external events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
  public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

  public interface IExternalApplication
  {
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
  }

  public interface IExternalEventHandler
  {
    void Execute(UIApplication app);
    string GetName();
  }

  public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

  public class ExternalEvent : IDisposable
  {
    private static readonly Queue<ExternalEvent> pending = new Queue<ExternalEvent>();
    private readonly IExternalEventHandler handler;
    private bool isPending;
    private bool disposed;

    private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

    public ExternalEventRequest Raise()
    {
      lock (pending)
      {
        if (disposed)
        {
          return ExternalEventRequest.Denied;
        }
        if (isPending)
        {
          return ExternalEventRequest.Pending;
        }
        isPending = true;
        pending.Enqueue(this);
        return ExternalEventRequest.Accepted;
      }
    }

    public void Dispose()
    {
      lock (pending)
      {
        disposed = true;
      }
    }

    /// <summary>Runs the next raised event; false when none is pending.</summary>
    internal static bool RunNext(UIApplication app)
    {
      ExternalEvent next;
      lock (pending)
      {
        if (pending.Count == 0)
        {
          return false;
        }
        next = pending.Dequeue();
        next.isPending = false;
      }
      next.handler.Execute(app);
      return true;
    }
  }

  public class UIApplication
  {
    private readonly Dictionary<DB.Document, UIDocument> uiDocuments = new Dictionary<DB.Document, UIDocument>();

    public UIApplication(ApplicationServices.Application application)
    {
      Application = application;
      application.UIApplication = this;
    }

    public ApplicationServices.Application Application { get; }
    public UIDocument ActiveUIDocument { get; private set; }

    public event EventHandler<ViewActivatedEventArgs> ViewActivated;
    public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

    /// <summary>Makes the view the active one, as a user clicking its window does, and raises ViewActivated.</summary>
    public void ActivateView(View view)
    {
      view.Document.ActiveView = view;
      ActiveUIDocument = GetUIDocument(view.Document);
      ViewActivated?.Invoke(this, new ViewActivatedEventArgs(view.Document));
    }

    /// <summary>Revit's idle loop: runs raised external events until none is pending; returns how many ran.</summary>
    public int Idle()
    {
      var count = 0;
      while (ExternalEvent.RunNext(this))
      {
        count++;
      }
      return count;
    }

    internal UIDocument GetUIDocument(DB.Document document)
    {
      if (!uiDocuments.TryGetValue(document, out var uiDocument))
      {
        uiDocuments[document] = uiDocument = new UIDocument(document);
      }
      return uiDocument;
    }

    internal void RaiseSelectionChanged(DB.Document document, ISet<ElementId> ids) =>
      SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(document, ids));
  }

  public class UIControlledApplication
  {
    private readonly UIApplication uiApplication;
    public UIControlledApplication(UIApplication uiApplication) { this.uiApplication = uiApplication; }

    public ApplicationServices.ControlledApplication ControlledApplication => new ApplicationServices.ControlledApplication(uiApplication.Application);

    public event EventHandler<ViewActivatedEventArgs> ViewActivated
    {
      add => uiApplication.ViewActivated += value;
      remove => uiApplication.ViewActivated -= value;
    }

    public event EventHandler<SelectionChangedEventArgs> SelectionChanged
    {
      add => uiApplication.SelectionChanged += value;
      remove => uiApplication.SelectionChanged -= value;
    }
  }

  public class UIDocument
  {
    private static readonly Dictionary<DB.Document, Selection.Selection> selections = new Dictionary<DB.Document, Selection.Selection>();
    private static readonly Dictionary<DB.Document, List<UIView>> openViews = new Dictionary<DB.Document, List<UIView>>();

    public UIDocument(DB.Document document)
    {
      Document = document;
      if (!selections.ContainsKey(document))
      {
        selections[document] = new Selection.Selection(document);
        openViews[document] = new List<UIView>();
      }
    }

    public DB.Document Document { get; }
    public UIApplication Application => Document.Application.UIApplication;
    public View ActiveView => Document.ActiveView;
    public View ActiveGraphicalView => Document.ActiveView;
    public Selection.Selection Selection => selections[Document];
    /// <summary>There is no window to redraw here.</summary>
    public void RefreshActiveView() { }
    public IList<UIView> GetOpenUIViews() => openViews[Document].ToList();
    /// <summary>Opens a window for a view of this document.</summary>
    public void OpenUIView(UIView uiView) { uiView.View = Document.GetElement(uiView.ViewId) as View; openViews[Document].Add(uiView); }
  }

  public class UIView
  {
    private XYZ zoomMin, zoomMax;
    private readonly DB.Rectangle window;

    /// <summary>
    /// Public here so tests can build windows; Revit gives UIView no public constructor, and its
    /// UIViews come only from GetOpenUIViews.
    /// </summary>
    public UIView(ElementId viewId, DB.Rectangle window, XYZ zoomMin, XYZ zoomMax)
    {
      ViewId = viewId; this.window = window; this.zoomMin = zoomMin; this.zoomMax = zoomMax;
    }

    public ElementId ViewId { get; }
    public DB.Rectangle GetWindowRectangle() => window;
    internal View View { get; set; }
    public IList<XYZ> GetZoomCorners() => new List<XYZ> { zoomMin, zoomMax };

    /// <summary>Centres the rectangle and widens it to the window's aspect; the corners become its lower left and upper right.</summary>
    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
    {
      if (View == null) { zoomMin = viewCorner1; zoomMax = viewCorner2; return; }
      XYZ centre = (viewCorner1 + viewCorner2) / 2, diagonal = viewCorner2 - viewCorner1;
      double w = Math.Abs(diagonal.DotProduct(View.RightDirection)), h = Math.Abs(diagonal.DotProduct(View.UpDirection));
      double aspect = (double)(window.Right - window.Left) / (window.Bottom - window.Top);
      if (w < h * aspect) { w = h * aspect; } else { h = w / aspect; }
      var half = View.RightDirection * (w / 2) + View.UpDirection * (h / 2);
      zoomMin = centre - half; zoomMax = centre + half;
    }
  }

  public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close }

  public class TaskDialog
  {
    /// <summary>Writes the dialog to standard error: there is no window here.</summary>
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
      Console.Error.WriteLine(title + ": " + mainInstruction);
      return TaskDialogResult.Close;
    }
  }
}

namespace Autodesk.Revit.UI.Events
{
  public class ViewActivatedEventArgs : EventArgs
  {
    internal ViewActivatedEventArgs(DB.Document document) { Document = document; }
    public DB.Document Document { get; }
  }

  public class SelectionChangedEventArgs : EventArgs
  {
    private readonly ISet<ElementId> ids;
    internal SelectionChangedEventArgs(DB.Document document, ISet<ElementId> ids) { this.document = document; this.ids = ids; }
    private readonly DB.Document document;
    public DB.Document GetDocument() => document;
    public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(ids);
  }
}

namespace Autodesk.Revit.UI.Selection
{
  public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

  [Flags]
  public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32 }

  public class Selection
  {
    private readonly DB.Document document;
    private ICollection<ElementId> ids = new List<ElementId>();
    private readonly Queue<Reference> objectPicks = new Queue<Reference>();
    private readonly Queue<XYZ> pointPicks = new Queue<XYZ>();

    internal Selection(DB.Document document) { this.document = document; }

    public ICollection<ElementId> GetElementIds() => ids.ToList();

    /// <summary>Replaces the selection and raises SelectionChanged.</summary>
    public void SetElementIds(ICollection<ElementId> elementIds)
    {
      ids = elementIds.ToList();
      document.Application.UIApplication?.RaiseSelectionChanged(document, new HashSet<ElementId>(ids));
    }

    /// <summary>Queues what the user will click at the next PickObject.</summary>
    public void QueueObjectPick(Reference reference) => objectPicks.Enqueue(reference);
    /// <summary>Queues what the user will click at the next PickPoint.</summary>
    public void QueuePointPick(XYZ point) => pointPicks.Enqueue(point);

    public Reference PickObject(ObjectType objectType, string statusPrompt)
    {
      if (objectPicks.Count == 0)
      {
        // An empty queue stands for the user cancelling. Revit throws this same exception on
        // cancel, but otherwise it waits for a click, which this stub never does.
        throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
      }
      return objectPicks.Dequeue();
    }

    /// <summary>The clicked point, on the active view's work plane when it has one.</summary>
    public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
    {
      if (pointPicks.Count == 0)
      {
        throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
      }
      var point = pointPicks.Dequeue();
      var plane = document.ActiveView?.SketchPlane?.GetPlane();
      // With no sketch plane on the active view, the queued point comes back unchanged; Revit's
      // PickPoint throws when there is no active work plane.
      return plane == null ? point : point - plane.Normal * (point - plane.Origin).DotProduct(plane.Normal);
    }
  }
}
