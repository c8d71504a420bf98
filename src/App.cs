using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using repoInterface;
using TordaTro.dataStructures;

namespace TordaTro
{
  /// <summary>
  /// The add-in's start: creates the interaction manager, keeps it told of the active view and of
  /// Revit's selection, and hands it to the issue-tracking panel.
  /// </summary>
  public class App : IExternalApplication
  {
    private RevitInteractionManager interactionManager;

    /// <summary>
    /// What the panel takes to reach Revit; null before OnStartup.
    /// </summary>
    public static IProgramInteractionManager InteractionManager { get; private set; }

    public Result OnStartup(UIControlledApplication application)
    {
      this.interactionManager = new RevitInteractionManager();
      application.ViewActivated += this.OnViewActivated;
      application.SelectionChanged += this.OnSelectionChanged;
      InteractionManager = this.interactionManager;
      return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
      application.ViewActivated -= this.OnViewActivated;
      application.SelectionChanged -= this.OnSelectionChanged;
      return Result.Succeeded;
    }

    private void OnViewActivated(object sender, ViewActivatedEventArgs e)
    {
      this.interactionManager.UIApp = sender as UIApplication;
      this.interactionManager.CurrentDoc = e.Document;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      this.interactionManager.OnSelectionChanged(e.GetSelectedElements());
    }
  }
}
