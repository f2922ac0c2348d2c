using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms change the process's current directory and share one display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EXIFWriter.Tests
{
	/// <summary>
	/// Reaches the forms' controls by their designer names and raises their events as a user would.
	/// </summary>
	static class Ui
	{
		public static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>Raises a protected On... event method of a control, such as OnKeyPress.</summary>
		public static void Raise(Control control, string onEvent, EventArgs e)
		{
			typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
		}

		/// <summary>The description and the comment that each test picture holds.</summary>
		public static readonly Dictionary<string, string[]> Fields = new Dictionary<string, string[]> {
			{ "harbour.jpg", new[] { "Harbour", "boats and sails é" } }, // comment with the UNICODE header
			{ "market.jpg", new[] { "Market", "fish and bread" } },      // comment with the ASCII header
			{ "plain.jpg", new[] { "", "" } } };

		/// <summary>Asserts that the main window shows a test picture with its two fields.</summary>
		public static void AssertShows(MainForm form, string file)
		{
			Assert.EndsWith(" - File: " + file, form.Text);
			Assert.NotNull(Find<PictureBox>(form, "pictureBox1").Image);
			Assert.Equal(Fields[file][0], Find<TextBox>(form, "textBoxDescription").Text);
			Assert.Equal(Fields[file][1], Find<TextBox>(form, "textBoxUserComment").Text);
		}

		/// <summary>Copies test pictures into a new folder: "harbour.jpg" or "sub/market.jpg".</summary>
		public static string Folder(params string[] pictures)
		{
			string dir = Path.Combine(Path.GetTempPath(), "exifwriter-" + Guid.NewGuid().ToString("N"));
			foreach (string picture in pictures)
			{
				string target = Path.Combine(dir, picture);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pictures", Path.GetFileName(picture)), target);
			}
			return dir;
		}

		/// <summary>Starts the main window on a picture, as Main does with its first argument.</summary>
		public static MainForm Start(string picture)
		{
			MainForm form = new MainForm();
			form.SetStartPicture(picture);
			form.Show();
			return form;
		}
	}
}
