/*
 * Tests the search window on a fresh folder holding two pictures at top level and market.jpg in a
 * subfolder. The search window is opened from a main window that has no picture. The Search helper
 * types a pattern, clicks Search, then pumps messages until the search thread re-enables the
 * button. It returns each result's path, comment and description for comparison. Checkboxes choose
 * whether subfolders are included and which fields are searched and shown. Dispose turns the
 * cross-thread check back off and disposes both windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EXIFWriter.Tests
{
	public class SearchFormTests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so dir and main already exist when
		/// it runs.
		/// </summary>
		readonly string dir = Ui.Folder("harbour.jpg", "plain.jpg", "sub/market.jpg");
		readonly MainForm main = Ui.Start(null);
		readonly SearchForm search;

		public SearchFormTests()
		{
			// A control that the search thread touches directly then throws, as under a debugger on Windows.
			Control.CheckForIllegalCrossThreadCalls = true;
			// Search... creates the search window and hands it the main window.
			Ui.Find<Button>(main, "buttonSearch").PerformClick();
			// Single fails if a search window from another test were still open; Dispose closes
			// each one.
			search = Application.OpenForms.OfType<SearchForm>().Single();
			// What the Directory button's folder dialog would set.
			Ui.Find<LinkLabel>(search, "linkLabelDirectory").Text = dir;
		}

		public void Dispose()
		{
			// The flag is static, so it is reset for whatever runs next.
			Control.CheckForIllegalCrossThreadCalls = false;
			search.Dispose();
			main.Dispose();
		}

		/// <summary>
		/// Runs a search and waits for its thread, handling the window's messages meanwhile; returns
		/// each result's columns, without the zero byte that closes a description.
		/// </summary>
		string[][] Search(string text)
		{
			Ui.Find<TextBox>(search, "textBoxSearch").Text = text;
			Button button = Ui.Find<Button>(search, "buttonSearch");
			button.PerformClick();
			// The button stays disabled while the search runs; this polls every 10 ms, for at most
			// 10000 ms.
			for (int waited = 0; !button.Enabled && waited < 10000; waited += 10)
			{
				// DoEvents lets the updates the search thread hands to the window run on this
				// thread.
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(button.Enabled);
			ProgressBar progress = Ui.Find<ProgressBar>(search, "progressBar");
			Assert.Equal(progress.Maximum, progress.Value);
			// Columns are path, comment and description. Sorting by path makes the comparison
			// independent of the order the rows were added.
			return Ui.Find<ListView>(search, "listView1").Items.Cast<ListViewItem>()
				.Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.TrimEnd('\0')).Take(3).ToArray())
				.OrderBy(columns => columns[0]).ToArray();
		}

		string Matches()
		{
			return Ui.Find<Label>(search, "labelNrMatches").Text;
		}

		[Fact]
		public void SearchListsMatchesWithEachFieldInItsColumn()
		{
			string[] harbour = { Path.Combine(dir, "harbour.jpg"), "boats and sails é", "Harbour" };
			string[] market = { Path.Combine(dir, "sub", "market.jpg"), "fish and bread", "Market" };
			// ^Harb matches harbour's description and bread$ matches market's comment, but
			// market.jpg sits in the subfolder.
			Assert.Equal(new[] { harbour }, Search("^Harb|bread$"));
			Assert.Equal("Number of matches: 1", Matches());
			Ui.Find<CheckBox>(search, "checkBoxSubDir").Checked = true;
			Assert.Equal(new[] { harbour, market }, Search("^Harb|bread$"));
			Assert.Equal("Number of matches: 2", Matches());
		}

		[Fact]
		public void AnUncheckedFieldIsNeitherSearchedNorShown()
		{
			Ui.Find<CheckBox>(search, "checkBoxDescription").Checked = false;
			Assert.Empty(Search("Harbour"));
			// With no match the label ends right after the colon.
			Assert.Equal("Number of matches: ", Matches());
			// The description column is left empty, and its text "Harbour" no longer matches.
			Assert.Equal(new[] { new[] { Path.Combine(dir, "harbour.jpg"), "boats and sails é", "" } }, Search("sails"));
			Ui.Find<CheckBox>(search, "checkBoxDescription").Checked = true;
			Ui.Find<CheckBox>(search, "checkBoxComment").Checked = false;
			Assert.Equal(new[] { new[] { Path.Combine(dir, "harbour.jpg"), "", "Harbour" } }, Search("Harbour|sails"));
		}

		[Fact]
		public void ChangeViewCyclesDetailsLargeIconList()
		{
			ListView list = Ui.Find<ListView>(search, "listView1");
			// Starting from Details, each click moves one step through LargeIcon, List and back to
			// Details.
			foreach (View view in new[] { View.LargeIcon, View.List, View.Details })
			{
				Ui.Find<Button>(search, "buttonChangeView").PerformClick();
				Assert.Equal(view, list.View);
			}
		}

		[Fact]
		public void DoubleClickOnAResultShowsItInTheMainWindow()
		{
			Ui.Find<CheckBox>(search, "checkBoxSubDir").Checked = true;
			Search("Market");
			ListView list = Ui.Find<ListView>(search, "listView1");
			// "Market" matches only market.jpg's description, so the list holds a single row.
			list.Items[0].Selected = true;
			Ui.Raise(list, "OnDoubleClick", EventArgs.Empty);
			Ui.AssertShows(main, "market.jpg");
		}
	}
}
