/*
 * Places one instance of the given family symbol at each requested point in the active document,
 * colours each instance in the active view, and passes the new instances to the callback. Raise
 * queues the Revit external event, and Revit later calls Execute on its API thread, where all
 * edits happen inside one transaction. A null or empty point list, or a null symbol, still reaches
 * the callback, with an empty list.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TordaTro.helper;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace TordaTro.EventHandlers
{
	/// <summary>
	/// This class is used to generate the pins in the model in Revit
	/// </summary>
	public class AddPinsEvent : IEventHandler
	{
		private ExternalEvent extEvent;

		private Autodesk.Revit.DB.FamilySymbol pinSymbol;
		
		private List<Tuple<XYZ, Color>> pins;

		private Action<List<FamilyInstance>> callback;
		
		internal AddPinsEvent(List<Tuple<XYZ, Color>> pins, FamilySymbol pinSymbol, Action<List<FamilyInstance>> callback)
		{
			this.pins = pins;
			this.pinSymbol = pinSymbol;
			this.callback = callback;
			// Creating the external event here is what makes Execute run on Revit's thread after
			// Raise.
			extEvent = ExternalEvent.Create(this);
		}

		~AddPinsEvent()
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
			t.Start("Add pin");
			if (pins?.Count > 0 && pinSymbol != null)
			{
				// Activation changes the document, so it happens inside the transaction that was
				// just started.
				if (!pinSymbol.IsActive)
				{
					pinSymbol.Activate();
				}
				List<FamilyInstance> pinInstances = new List<FamilyInstance>();
				foreach (Tuple<XYZ, Color> Pin in pins )
                {
					FamilyInstance pinInstance = uidoc.Document.Create.NewFamilyInstance(Pin.Item1, pinSymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

					// The override is set on the active view only, so the colour shows in that
					// view alone.
					uidoc.ActiveView.SetElementOverrides(pinInstance.Id, ColorHelper.GeneratePinOGS(Pin.Item2, uidoc.Document));
					pinInstances.Add(pinInstance);
                }
				
				// The commit comes before the callback, so callers receive instances that are
				// already in the document.
				t.Commit();
				uidoc.RefreshActiveView();
				callback(pinInstances);
			}
			else
			{
				// Nothing to place: the transaction is rolled back when disposed, and no pin is made.
				callback(new List<FamilyInstance>());
			}
		}
		public string GetName()
		{
			return "3D Repo Add Pin Event";
		}
	}
}
