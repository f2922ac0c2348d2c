using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EXIFWriter.Tests
{
	public class MainFormTests
	{
		static void AssertShows(MainForm form, string file, string description, string comment)
		{
			Assert.EndsWith(" - File: " + file, form.Text);
			Assert.NotNull(Ui.Find<PictureBox>(form, "pictureBox1").Image);
			Assert.Equal(description, Ui.Find<TextBox>(form, "textBoxDescription").Text);
			Assert.Equal(comment, Ui.Find<TextBox>(form, "textBoxUserComment").Text);
		}

		[Theory]
		[InlineData("harbour.jpg", "Harbour", "boats and sails é")] // comment with the UNICODE header
		[InlineData("market.jpg", "Market", "fish and bread")]      // comment with the ASCII header
		public void StartShowsThePictureWithItsFields(string file, string description, string comment)
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg");
			using (MainForm form = Ui.Start(Path.Combine(dir, file)))
			{
				AssertShows(form, file, description, comment);
			}
		}

		[Fact]
		public void NextAndBackBrowseTheFolderAndWrapAtBothEnds()
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg", "plain.jpg");
			// The program keeps the order in which the folder lists its pictures.
			string[] files = new DirectoryInfo(dir).GetFiles("*.jpg").Select(f => f.Name).ToArray();
			string[][] fields = {
				new[] { "harbour.jpg", "Harbour", "boats and sails é" },
				new[] { "market.jpg", "Market", "fish and bread" },
				new[] { "plain.jpg", "", "" } };
			using (MainForm form = Ui.Start(Path.Combine(dir, files[0])))
			{
				Button next = Ui.Find<Button>(form, "buttonNext");
				System.Action<int> assertShows = i => {
					string[] f = fields.Single(x => x[0] == files[i]);
					AssertShows(form, f[0], f[1], f[2]);
				};
				Ui.Find<Button>(form, "buttonBack").PerformClick();
				assertShows(2);
				foreach (int i in new[] { 0, 1, 2, 0 })
				{
					next.PerformClick();
					assertShows(i);
				}
				Ui.Raise(next, "OnKeyPress", new KeyPressEventArgs('\b'));
				assertShows(2);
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
				Assert.Equal(new Size(fitWidth, fitHeight), form.MakeImageFit(picture, 400, 300).Size);
			}
		}

		[Fact]
		public void SaveAndNextKeepsTheFirstStateOnceAndMovesOn()
		{
			string dir = Ui.Folder("harbour.jpg", "market.jpg");
			string harbour = Path.Combine(dir, "harbour.jpg");
			byte[] first = File.ReadAllBytes(harbour);
			using (MainForm form = Ui.Start(harbour))
			{
				TextBox description = Ui.Find<TextBox>(form, "textBoxDescription");
				Button write = Ui.Find<Button>(form, "buttonWrite");
				Assert.False(write.Enabled);
				for (int save = 0; save < 2; save++)
				{
					description.Text = "Quay " + save;
					Ui.Raise(description, "OnKeyPress", new KeyPressEventArgs('y'));
					Assert.True(write.Enabled);
					write.PerformClick();
					Assert.Equal(first, File.ReadAllBytes(harbour + "_org"));
					Assert.False(File.Exists(harbour + "_temp"));
					using (Image saved = Image.FromFile(harbour)) Assert.Equal(new Size(64, 48), saved.Size);
					AssertShows(form, "market.jpg", "Market", "fish and bread");
					Assert.False(write.Enabled);
					Ui.Find<Button>(form, "buttonBack").PerformClick();
				}
			}
		}
	}
}
