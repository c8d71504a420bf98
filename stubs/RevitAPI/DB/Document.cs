// Stand-in for Revit's API (Document, Transaction, collectors, application and their events); it is not Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
  public class ProjectLocation
  {
    private Transform total = Transform.Identity;
    public Transform GetTotalTransform() => new Transform(total);
    public void SetTotalTransform(Transform transform) => total = new Transform(transform);
  }

  public class Document
  {
    private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
    private int nextId = 1000;

    public Document(ApplicationServices.Application application, string pathName)
    {
      Application = application;
      PathName = pathName;
      Create = new Creation.Document(this);
    }

    public ApplicationServices.Application Application { get; }
    public string PathName { get; }
    public bool IsValidObject { get; private set; } = true;
    public void Close() => IsValidObject = false;
    public View ActiveView { get; set; }
    public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();
    public Creation.Document Create { get; }

    private Units units = new Units(UnitSystem.Imperial);
    public Units GetUnits() => units;
    public void SetUnits(Units value) => units = value;

    /// <summary>Adds an element built by the host and gives it the next id.</summary>
    public T AddElement<T>(T element) where T : Element
    {
      element.Id = new ElementId(nextId++);
      element.Document = this;
      elements.Add(element.Id, element);
      return element;
    }

    internal IEnumerable<Element> Elements => elements.Values;

    public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var e) ? e : null;

    public ICollection<ElementId> Delete(ElementId id)
    {
      return elements.Remove(id) ? new List<ElementId> { id } : new List<ElementId>();
    }

    public void Regenerate() { }

    /// <summary>Loads a family file: a Family named after the file, with one symbol. Throws when the file is missing.</summary>
    public bool LoadFamily(string filename, out Family family)
    {
      family = null;
      if (!File.Exists(filename))
      {
        throw new Exceptions.InvalidOperationException("The family file does not exist: " + filename);
      }
      var name = Path.GetFileNameWithoutExtension(filename.Replace('\\', '/'));
      family = AddElement(new Family(name));
      var symbol = AddElement(new FamilySymbol(name) { Family = family });
      family.SymbolIds.Add(symbol.Id);
      return true;
    }
  }

  public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

  public class Transaction : IDisposable
  {
    private readonly Document document;
    public Transaction(Document document) { this.document = document; }
    public Transaction(Document document, string name) : this(document) { Name = name; }
    public string Name { get; private set; }
    public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

    public TransactionStatus Start(string name)
    {
      if (Status == TransactionStatus.Started)
      {
        throw new Exceptions.InvalidOperationException("The transaction has already been started.");
      }
      Name = name;
      return Status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
      if (Status != TransactionStatus.Started)
      {
        throw new Exceptions.InvalidOperationException("The transaction has not been started.");
      }
      Status = TransactionStatus.Committed;
      document.Application.RaiseDocumentChanged(document);
      return Status;
    }

    public TransactionStatus GetStatus() => Status;

    public TransactionStatus RollBack()
    {
      if (Status == TransactionStatus.Started)
      {
        Status = TransactionStatus.RolledBack;
      }
      return Status;
    }

    public void Dispose() => RollBack();
  }

  public class FilteredElementCollector : IEnumerable<Element>
  {
    private IEnumerable<Element> elements;
    public FilteredElementCollector(Document document) { elements = document.Elements.ToList(); }
    public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType).ToList(); return this; }
    public FilteredElementCollector OfCategory(BuiltInCategory category) { elements = elements.Where(e => e.Category?.Id.IntegerValue == (int)category).ToList(); return this; }
    public IList<Element> ToElements() => elements.ToList();
    public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace Autodesk.Revit.DB.Structure
{
  public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.Creation
{
  using Autodesk.Revit.DB;

  public class Document
  {
    private readonly DB.Document document;
    internal Document(DB.Document document) { this.document = document; }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
    {
      if (!symbol.IsActive)
      {
        throw new Exceptions.InvalidOperationException("The symbol is not active.");
      }
      return document.AddElement(new FamilyInstance(symbol, location));
    }
  }
}

namespace Autodesk.Revit.ApplicationServices
{
  using Autodesk.Revit.DB;

  public class Application
  {
    public Application(string versionNumber) { VersionNumber = versionNumber; }
    public string VersionNumber { get; }
    internal UI.UIApplication UIApplication { get; set; }

    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
    public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
    public event EventHandler<ViewsExportedByContextEventArgs> ViewsExportedByContext;

    internal void RaiseDocumentChanged(Document document) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document));
    internal void RaiseProgressChanged(string caption, int position) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(caption, position));
    internal void RaiseViewsExportedByContext(RevitAPIEventStatus status) => ViewsExportedByContext?.Invoke(this, new ViewsExportedByContextEventArgs(status));
  }

  public class ControlledApplication
  {
    internal ControlledApplication(Application application) { VersionNumber = application.VersionNumber; }
    public string VersionNumber { get; }
  }
}

namespace Autodesk.Revit.DB.Events
{
  public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

  public class DocumentChangedEventArgs : EventArgs
  {
    internal DocumentChangedEventArgs(Document document) { Document = document; }
    public Document Document { get; }
    public Document GetDocument() => Document;
  }

  public class ProgressChangedEventArgs : EventArgs
  {
    internal ProgressChangedEventArgs(string caption, int position) { Caption = caption; Position = position; }
    public string Caption { get; }
    public int Position { get; }
  }

  public class ViewsExportedByContextEventArgs : EventArgs
  {
    internal ViewsExportedByContextEventArgs(RevitAPIEventStatus status) { Status = status; }
    public RevitAPIEventStatus Status { get; }
  }
}

namespace Autodesk.Revit.Exceptions
{
  public class ApplicationException : System.ApplicationException
  {
    public ApplicationException(string message) : base(message) { }
  }

  public class InvalidOperationException : ApplicationException
  {
    public InvalidOperationException(string message) : base(message) { }
  }

  /// <summary>Thrown when the user cancels an interactive pick (Esc).</summary>
  public class OperationCanceledException : ApplicationException
  {
    public OperationCanceledException(string message) : base(message) { }
  }
}

namespace Autodesk.Revit.Attributes
{
  public enum TransactionMode { Manual, ReadOnly }
}
