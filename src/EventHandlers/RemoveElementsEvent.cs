using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TordaTro.EventHandlers
{
	/// <summary>
	/// This class is used to remove the given elements from the Revit Document
	/// </summary>
	public class RemoveElementsEvent : IEventHandler
	{
		private readonly ExternalEvent extEvent;
		private List<ElementId> elements;
		private Action callback;

		internal RemoveElementsEvent(List<ElementId> pins, Action callback)
		{
			this.elements = pins;
			this.callback = callback;
			extEvent = ExternalEvent.Create(this);
		}

		~RemoveElementsEvent()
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
			using Transaction t = new Transaction(uidoc.Document);
			t.Start("Remove Elements");
			if (elements?.Count > 0)
			{
				foreach (ElementId pin in elements)
				{
					// An element the user already deleted is gone, so there is nothing to remove.
					if (uidoc.Document.GetElement(pin) != null)
					{
						uidoc.Document.Delete(pin);
					}
				}
			}
			// The refresh runs before the commit, so the view may not yet show the deletions.
			uidoc.RefreshActiveView();
			t.Commit();
			callback();
		}

		public string GetName()
		{
			return "3D Repo Remove Elements Event";
		}
	}
}
