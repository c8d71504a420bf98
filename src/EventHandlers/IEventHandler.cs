/*
 * Declares a Revit external event handler contract that adds a parameterless Raise method.
 */
using Autodesk.Revit.UI;

namespace TordaTro.EventHandlers
{
  interface IEventHandler : IExternalEventHandler
  {
    void Raise();
  }
}
