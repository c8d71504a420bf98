/*
 * Checks that GetScreenshot runs on idle, saves a PNG of the active view's window and passes back
 * its path. With no window for the active view, the callback gets null and the error goes to
 * standard error.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace TordaTro.Tests
{
  public class ScreenshotTests
  {
    [Fact]
    public void GetScreenshotSavesAPngOfTheActiveViewsWindow()
    {
      var host = new Host().WithSampleModel();
      string path = "unset";
      host.Manager.GetScreenshot(p => path = p);
      // Nothing runs before Idle, so the callback has not been called yet.
      Assert.Equal("unset", path);
      host.Idle();
      Assert.Equal(".png", Path.GetExtension(path));
      using (var image = Image.FromFile(path))
      {
        Assert.Equal(new Size(64, 48), image.Size);
      }
      File.Delete(path);
    }

    [Fact]
    public void GetScreenshotGivesNullAndShowsTheErrorWhenNoOpenWindowShowsTheActiveView()
    {
      var host = new Host().WithSampleModel();
      host.Activate(host.Plan);
      var error = new StringWriter();
      var stderr = Console.Error;
      string path = "unset";
      var start = DateTime.Now.Ticks;
      Console.SetError(error);
      try
      {
        host.Manager.GetScreenshot(p => path = p);
        host.Idle();
      }
      finally
      {
        // Restoring the writer in finally keeps later tests writing to the real standard error.
        Console.SetError(stderr);
      }
      var end = DateTime.Now.Ticks;
      Assert.Null(path);
      Assert.Contains("Failed to generate screenshot: No active view found", error.ToString());
      // Screenshot files are named by DateTime ticks, so no PNG may carry ticks from within this
      // call's span.
      Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "*.png"),
        f => long.TryParse(Path.GetFileNameWithoutExtension(f), out var t) && t >= start && t <= end);
    }
  }
}
