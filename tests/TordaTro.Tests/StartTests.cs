using Autodesk.Revit.DB;
using repoInterface;
using Xunit;
using Units = repoInterface.Units;

namespace TordaTro.Tests
{
  public class StartTests
  {
    [Fact]
    public void StartHandsOutTheManagerAndActivatingAViewLoadsTheDocument()
    {
      var host = new Host();
      var changed = 0;
      host.Manager.ActiveDocumentChanged += (s, e) => changed++;
      Assert.Equal(Units.None, host.Manager.GetProjectUnits());
      host.WithSampleModel();
      Assert.Equal("Revit", host.Manager.HostName);
      Assert.Equal(1, changed);
      Assert.True(host.Manager.SupportsPins);
      Assert.Equal(Units.Feet, host.Manager.GetProjectUnits());
      host.Activate(host.Plan);
      Assert.Equal(1, changed);
    }
  }
}
