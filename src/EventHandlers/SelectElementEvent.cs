/*
 * Replaces the selection in the active document with the element given at construction, or clears
 * the selection when that element is null, then refreshes the active view.
 */
using TordaTro.eventHandlers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;


namespace TordaTro.EventHandlers
{
	public class SelectElementEvent : IEventHandler
	{
		private readonly ExternalEvent extEvent;
		private readonly ElementId element;

		internal SelectElementEvent(ElementId element)
		{
			this.element = element;
			extEvent = ExternalEvent.Create(this);
		}

		~SelectElementEvent()
		{
			extEvent.Dispose();
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		public void Execute(UIApplication app)
		{
			UIDocument uidoc = app.ActiveUIDocument;
			Transaction t = new Transaction(uidoc.Document);
			t.Start("Select Element");
			List<ElementId> e = new List<ElementId>();
			if (element != null)
			{
				e.Add(element);
			}
			// SetElementIds replaces the whole selection, so an empty list deselects everything.
			uidoc.Selection.SetElementIds(e);
			t.Commit();
			uidoc.RefreshActiveView();
		}

		public string GetName()
		{
			return "3D Repo Select Element Event";
		}
	}
}
