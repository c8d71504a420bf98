/*
 * Captures the on-screen pixels of the active view's window to a PNG file in the temp folder and
 * passes the file path to the callback. Execute finds the open UIView that matches the active
 * view, reads its window rectangle and copies that screen area into a 32-bit ARGB bitmap. Any
 * failure shows an error and calls the callback with null, so the caller always gets exactly one
 * call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PluginResources;

namespace TordaTro.EventHandlers
{
	public class ScreenshotRequestHandler : IEventHandler
	{

		private ExternalEvent extEvent;
		private Action<string> callBack;

		internal ScreenshotRequestHandler(Action<string> callback)
		{
			extEvent = ExternalEvent.Create(this);
			callBack = callback;
		}

		~ScreenshotRequestHandler()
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
			using (Transaction t = new Transaction(uidoc.Document))
			{
				try
				{
					t.Start("Export Image");
					// The tick count gives each capture its own file name; the file is left in
					// place for the caller.
					string tempFile = Path.Combine(Path.GetTempPath(), DateTime.Now.Ticks + ".png");
					View view = uidoc.Document.ActiveView;
					UIView currentView = null;
					// find currentView
					foreach (UIView uiView in app.ActiveUIDocument.GetOpenUIViews())
					{
						if (uiView.ViewId.IntegerValue == view.Id.IntegerValue)
						{
							currentView = uiView;
							break;
						}
					}
					if (currentView == null)
					{
						t.RollBack();
						throw new Exception("No active view found");
					}
					Autodesk.Revit.DB.Rectangle windowRect = currentView.GetWindowRectangle();
					// Size comes from the rectangle's pixel edges, e.g. Left 100 and Right 900
					// give a width of 800.
					int height = windowRect.Bottom - windowRect.Top;
					int width = windowRect.Right - windowRect.Left;
					using Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
					using System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bmp);
					// The copy reads screen coordinates, so any window that covers the view also
					// appears in the image.
					graphics.CopyFromScreen(windowRect.Left, windowRect.Top, 0, 0, new System.Drawing.Size(width, height), CopyPixelOperation.SourceCopy);
					bmp.Save(tempFile, System.Drawing.Imaging.ImageFormat.Png);
					t.Commit();
					callBack(tempFile);
				}
				catch (Exception e)
				{
					Utility.ShowError("Failed to generate screenshot: " + e.Message);
					// The transaction may already have been rolled back (no view found) or
					// committed; only one that is still started is rolled back.
					if (t.GetStatus() == TransactionStatus.Started)
					{
						t.RollBack();
					}
					callBack(null);
				}

			}
		}

		public string GetName()
		{
			return "3D Repo Screenshot Request Event";
		}
	}
}
