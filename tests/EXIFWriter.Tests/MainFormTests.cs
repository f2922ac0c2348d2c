/*
 * Drives MainForm through the Ui helpers on copies of the test pictures in a fresh temporary
 * folder. Each test checks the window title, the picture and the two text fields after starting,
 * browsing or saving. Tests also check that MakeImageFit keeps the aspect ratio.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EXIFWriter.Tests
{
	public class MainFormTests
	{
		[Theory]
		[InlineData("harbour.jpg")] // comment with the UNICODE header
		[InlineData("market.jpg")]  // comment with the ASCII header
		public void StartShowsThePictureWithItsFields(string file)
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg");
			using (MainForm form = Ui.Start(Path.Combine(dir, file)))
			{
				Ui.AssertShows(form, file);
			}
		}

		[Fact]
		public void NextAndBackBrowseTheFolderAndWrapAtBothEnds()
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg", "plain.jpg");
			// The program keeps the order in which the folder lists its pictures.
			string[] files = new DirectoryInfo(dir).GetFiles("*.jpg").Select(f => f.Name).ToArray();
			using (MainForm form = Ui.Start(Path.Combine(dir, files[0])))
			{
				Button next = Ui.Find<Button>(form, "buttonNext");
				// Back from the first picture wraps to the last, files[2].
				Ui.Find<Button>(form, "buttonBack").PerformClick();
				Ui.AssertShows(form, files[2]);
				// From files[2], Next steps to 0, 1 and 2, then wraps round to 0.
				foreach (int i in new[] { 0, 1, 2, 0 })
				{
					next.PerformClick();
					Ui.AssertShows(form, files[i]);
				}
				// A backspace key press on the Next button is expected to go back, wrapping from
				// files[0] to files[2].
				Ui.Raise(next, "OnKeyPress", new KeyPressEventArgs('\b'));
				Ui.AssertShows(form, files[2]);
			}
		}

		[Theory]
		[InlineData(2000, 1000, 400, 200)] // the width limits
		[InlineData(1000, 2000, 150, 300)] // the height limits
		public void MakeImageFitKeepsTheRatio(int width, int height, int fitWidth, int fitHeight)
		{
			using (MainForm form = new MainForm())
			using (Bitmap picture = new Bitmap(width, height))
			{
				// The smaller of the two scale factors wins: 2000x1000 into 400x300 scales by 0.2
				// (not 0.3) to 400x200, and 1000x2000 scales by 0.15 (not 0.4) to 150x300.
				Assert.Equal(new Size(fitWidth, fitHeight), form.MakeImageFit(picture, 400, 300).Size);
			}
		}

		[Fact]
		public void SaveAndNextKeepsTheFirstStateOnceAndMovesOn()
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg");
			string harbour = Path.Combine(dir, "harbour.jpg");
			byte[] first = File.ReadAllBytes(harbour);
			// A window started with no picture.
			using (MainForm none = Ui.Start(null))
			{
				// With no picture open, typing leaves nothing to save.
				Ui.Raise(Ui.Find<TextBox>(none, "textBoxDescription"), "OnKeyPress", new KeyPressEventArgs('y'));
				Assert.False(Ui.Find<Button>(none, "buttonWrite").Enabled);
			}
			using (MainForm form = Ui.Start(harbour))
			{
				TextBox description = Ui.Find<TextBox>(form, "textBoxDescription");
				Button write = Ui.Find<Button>(form, "buttonWrite");
				Assert.False(write.Enabled);
				// Saving twice checks that the _org copy still holds the very first bytes, not the
				// state after the first save.
				for (int save = 0; save < 2; save++)
				{
					description.Text = "Quay " + save;
					// Write is expected to become enabled only after a key press in the
					// description.
					Ui.Raise(description, "OnKeyPress", new KeyPressEventArgs('y'));
					Assert.True(write.Enabled);
					write.PerformClick();
					Assert.Equal(first, File.ReadAllBytes(harbour + "_org"));
					Assert.False(File.Exists(harbour + "_temp"));
					// The written file must still open as a 64 by 48 picture.
					using (Image saved = Image.FromFile(harbour)) Assert.Equal(new Size(64, 48), saved.Size);
					// After writing, the window moves on to the next picture, and Back returns to
					// harbour.jpg for the second round.
					Ui.AssertShows(form, "market.jpg");
					Assert.False(write.Enabled);
					Ui.Find<Button>(form, "buttonBack").PerformClick();
				}
			}
		}
	}
}
