/*
 * SearchForm.cs
 *
 * Class SearchForm  searches for pictures fulfilling 
 * the argument description. EXIF fields comment and keywords
 * description are searched.
 *
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;
using System.Resources;

 
namespace EXIFWriter
{
	/// <summary>
	/// Window that lists the JPEG files under the chosen folder whose description or comment text
	/// matches the search pattern. A worker thread does the scan and hands each result to the
	/// window's thread.
	/// </summary>
	public class SearchForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used by ReadEXIFInImage: UTF-16 for comments that carry the first fixed header, ASCII
		/// for everything else.
		/// </summary>
		private Encoding encodingUnicode = System.Text.Encoding.Unicode;
		private Encoding encodingASCII   = System.Text.Encoding.ASCII;
		/// <summary>
		/// Set by ShowSearchForm. DoubleClickList needs it, so the form must be opened through that
		/// method before a result is double-clicked.
		/// </summary>
		private MainForm mainForm = null;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.Panel searchPanel;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.LinkLabel linkLabelDirectory;
		private System.Windows.Forms.Button buttonSearch;
		private System.Windows.Forms.Button buttonBrowsDir;
		private System.Windows.Forms.CheckBox checkBoxSubDir;
		private System.Windows.Forms.Label labelNrMatches;
		private System.Windows.Forms.TextBox textBoxSearch;
		private System.Windows.Forms.Button buttonChangeView;
		private System.Windows.Forms.CheckBox checkBoxComment;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		protected System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.CheckBox checkBoxDescription;
		private System.Windows.Forms.ImageList imageList1;
		/// <summary>
		/// Created by ButtonSearchClick and checked by ClosingForm.
		/// </summary>
		private Thread searchThread;
		
		public SearchForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// default width
			columnHeader1.Width = 100;
			columnHeader1.Text = "File";
			// Columns two and three share the form width left after the 100-pixel file column. For
			// a 660-pixel form each gets (660-100)/2 = 280. Math.Abs keeps the width positive when
			// the form is narrower than 100.
			columnHeader2.Width = Math.Abs((this.Width - columnHeader1.Width) / 2);
			columnHeader2.Text = "Comment/Keywords";
			columnHeader3.Width = Math.Abs((this.Width - columnHeader1.Width) / 2);
			columnHeader3.Text = "Description";

			try 
			{
				// If the special-folder lookup throws, the search starts at the drive root.
				linkLabelDirectory.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			} 
			catch (Exception) 
			{
				linkLabelDirectory.Text= @"c:\";
			}
		}
		private void InitializeComponent() 
		{
			this.components = new System.ComponentModel.Container();
			ResourceManager resources = new System.Resources.ResourceManager(typeof(SearchForm));
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.checkBoxDescription = new System.Windows.Forms.CheckBox();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.checkBoxComment = new System.Windows.Forms.CheckBox();
			this.buttonChangeView = new System.Windows.Forms.Button();
			this.textBoxSearch = new System.Windows.Forms.TextBox();
			this.labelNrMatches = new System.Windows.Forms.Label();
			this.checkBoxSubDir = new System.Windows.Forms.CheckBox();
			this.buttonBrowsDir = new System.Windows.Forms.Button();
			this.buttonSearch = new System.Windows.Forms.Button();
			this.linkLabelDirectory = new System.Windows.Forms.LinkLabel();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.searchPanel = new System.Windows.Forms.Panel();
			this.listView1 = new System.Windows.Forms.ListView();
			this.searchPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(72, 72);
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// checkBoxDescription
			// 
			this.checkBoxDescription.Checked = true;
			this.checkBoxDescription.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxDescription.Location = new System.Drawing.Point(152, 30);
			this.checkBoxDescription.Name = "checkBoxDescription";
			this.checkBoxDescription.Size = new System.Drawing.Size(128, 22);
			this.checkBoxDescription.TabIndex = 7;
			this.checkBoxDescription.Text = "Search Description";
			// 
			// columnHeader1
			// 
			this.columnHeader1.Width = 100;
			// 
			// checkBoxComment
			// 
			this.checkBoxComment.Checked = true;
			this.checkBoxComment.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxComment.Location = new System.Drawing.Point(288, 30);
			this.checkBoxComment.Name = "checkBoxComment";
			this.checkBoxComment.Size = new System.Drawing.Size(176, 22);
			this.checkBoxComment.TabIndex = 8;
			this.checkBoxComment.Text = "Search Comment/Keywords";
			// 
			// buttonChangeView
			// 
			this.buttonChangeView.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonChangeView.Location = new System.Drawing.Point(584, 45);
			this.buttonChangeView.Name = "buttonChangeView";
			this.buttonChangeView.Size = new System.Drawing.Size(56, 34);
			this.buttonChangeView.TabIndex = 5;
			this.buttonChangeView.Text = "Change View";
			this.buttonChangeView.Click += new System.EventHandler(this.ButtonChangeViewClick);
			// 
			// textBoxSearch
			// 
			this.textBoxSearch.Location = new System.Drawing.Point(80, 6);
			this.textBoxSearch.Name = "textBoxSearch";
			this.textBoxSearch.Size = new System.Drawing.Size(232, 21);
			this.textBoxSearch.TabIndex = 1;
			this.textBoxSearch.Text = "";
			// 
			// labelNrMatches
			// 
			this.labelNrMatches.Location = new System.Drawing.Point(320, 7);
			this.labelNrMatches.Name = "labelNrMatches";
			this.labelNrMatches.Size = new System.Drawing.Size(144, 15);
			this.labelNrMatches.TabIndex = 6;
			this.labelNrMatches.Text = "Number of matches:";
			// 
			// checkBoxSubDir
			// 
			this.checkBoxSubDir.Location = new System.Drawing.Point(8, 30);
			this.checkBoxSubDir.Name = "checkBoxSubDir";
			this.checkBoxSubDir.Size = new System.Drawing.Size(136, 21);
			this.checkBoxSubDir.TabIndex = 2;
			this.checkBoxSubDir.Text = "Search sub directories";
			this.checkBoxSubDir.CheckedChanged += new System.EventHandler(this.CheckBoxSubDirCheckedChanged);
			// 
			// buttonBrowsDir
			// 
			this.buttonBrowsDir.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonBrowsDir.Location = new System.Drawing.Point(8, 59);
			this.buttonBrowsDir.Name = "buttonBrowsDir";
			this.buttonBrowsDir.Size = new System.Drawing.Size(64, 20);
			this.buttonBrowsDir.TabIndex = 3;
			this.buttonBrowsDir.Text = "Directory";
			this.buttonBrowsDir.Click += new System.EventHandler(this.ButtonBrowsDirClick);
			// 
			// buttonSearch
			// 
			this.buttonSearch.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonSearch.Location = new System.Drawing.Point(8, 6);
			this.buttonSearch.Name = "buttonSearch";
			this.buttonSearch.Size = new System.Drawing.Size(64, 21);
			this.buttonSearch.TabIndex = 0;
			this.buttonSearch.Text = "Search";
			this.buttonSearch.Click += new System.EventHandler(this.ButtonSearchClick);
			// 
			// linkLabelDirectory
			// 
			this.linkLabelDirectory.ActiveLinkColor = System.Drawing.Color.Black;
			this.linkLabelDirectory.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.linkLabelDirectory.LinkColor = System.Drawing.Color.Black;
			this.linkLabelDirectory.Location = new System.Drawing.Point(80, 59);
			this.linkLabelDirectory.Name = "linkLabelDirectory";
			this.linkLabelDirectory.Size = new System.Drawing.Size(488, 13);
			this.linkLabelDirectory.TabIndex = 4;
			this.linkLabelDirectory.TabStop = true;
			this.linkLabelDirectory.Text = @"c:\pictures";
			this.linkLabelDirectory.VisitedLinkColor = System.Drawing.Color.Black;
			this.linkLabelDirectory.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelDirectoryLinkClicked);
			// 
			// progressBar
			// 
			this.progressBar.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.progressBar.Location = new System.Drawing.Point(480, 8);
			this.progressBar.Maximum = 110000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(160, 16);
			this.progressBar.TabIndex = 9;
			// 
			// searchPanel
			// 
			this.searchPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.searchPanel.Controls.Add(this.progressBar);
			this.searchPanel.Controls.Add(this.checkBoxComment);
			this.searchPanel.Controls.Add(this.checkBoxDescription);
			this.searchPanel.Controls.Add(this.labelNrMatches);
			this.searchPanel.Controls.Add(this.buttonChangeView);
			this.searchPanel.Controls.Add(this.linkLabelDirectory);
			this.searchPanel.Controls.Add(this.buttonBrowsDir);
			this.searchPanel.Controls.Add(this.checkBoxSubDir);
			this.searchPanel.Controls.Add(this.textBoxSearch);
			this.searchPanel.Controls.Add(this.buttonSearch);
			this.searchPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.searchPanel.Location = new System.Drawing.Point(0, 0);
			this.searchPanel.Name = "searchPanel";
			this.searchPanel.Size = new System.Drawing.Size(648, 90);
			this.searchPanel.TabIndex = 1;
			// 
			// listView1
			// 
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1,
																						this.columnHeader2,
																						this.columnHeader3});
			this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView1.FullRowSelect = true;
			this.listView1.GridLines = true;
			this.listView1.LargeImageList = this.imageList1;
			this.listView1.Location = new System.Drawing.Point(0, 90);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(648, 334);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.StateImageList = this.imageList1;
			this.listView1.TabIndex = 0;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.SelectedIndexChanged += new System.EventHandler(this.ListView1SelectedIndexChanged);
			this.listView1.DoubleClick += new System.EventHandler(this.DoubleClickList);
			// 
			// SearchForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(648, 424);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.searchPanel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "SearchForm";
			this.Text = "Keyword Search";
			this.Resize += new System.EventHandler(this.SizeChanged);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ClosingForm);
			this.Load += new System.EventHandler(this.SearchFormLoad);
			this.searchPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// The item text is the path, which DoubleClickList reads back. Sub-items follow the column
		/// order: comment, then description.
		/// </summary>
		private void addItem(Image image, String imagePath, String description, String comment)
		{
			ListViewItem item = new ListViewItem(imagePath);
			item.SubItems.Add(comment);
			item.SubItems.Add(description);
			item.SubItems.Add(imagePath);
			imageList1.Images.Add(image);
			// Each thumbnail is appended right before its item, and both collections are cleared
			// together in SearchThread. This keeps the index pointing at this item's own picture.
			item.ImageIndex = imageList1.Images.Count-1;
			listView1.Items.Add(item);
		}
	
		void ListView1SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}
		void ButtonSearchClick(object sender, System.EventArgs e)
		{			
			if (textBoxSearch.Text.Length < 1) 
			{
				MessageBox.Show("You must write a search string in the search text box.", "Input required",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
				return;
			}
			if (!checkBoxComment.Checked && !checkBoxDescription.Checked)
			{
				MessageBox.Show("You must choose atleast one EXIF field to search. Click in the check box for Comment/Keyword or Description.", "Input required",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
				return;
			}
			// The button stays disabled until SearchThread finishes, so a second search cannot be
			// started from it meanwhile.
			buttonSearch.Enabled = false;			
			searchThread = new Thread(new ThreadStart(this.SearchThread));
			searchThread.Start();
		}

		public void SearchThread() 
		{
			int nrMatch = 0;
			string searchString = textBoxSearch.Text;
			// This runs on the worker thread started by ButtonSearchClick, so every change to the
			// controls is handed to the window's own thread through Invoke. It resets the progress
			// bar, the list and the thumbnails before each search.
			Invoke((MethodInvoker)delegate 
			{
				progressBar.Value = 0;
				listView1.Items.Clear();
				imageList1.Images.Clear();
				labelNrMatches.Text = "Number of matches: ";
			});
			// Listing the files fills the first eleventh of the bar, which is 10000 of 110000.
			ArrayList list = FindJpgFiles(linkLabelDirectory.Text);
			Invoke((MethodInvoker)delegate { progressBar.Value = progressBar.Maximum/11; });
			// The other 100000 units are split across the files. With 1000 files each step is 100.
			// Integer division drops any remainder, and the final step sets the bar to Maximum.
			// With no files the step is 0.
			int progressStep = list.Count > 0 ? (progressBar.Maximum - (progressBar.Maximum/11)) / list.Count : 0;
			IEnumerator enumerator = list.GetEnumerator();
			String[] exifString = new String[2];
			String imagePath = "";
			while (enumerator.MoveNext()) 
			{
				try 
				{
					imagePath = enumerator.Current.ToString();
					// The image is disposed after each file, so the file is released; a matching
					// picture leaves a thumbnail copy in the list.
					using (Image image = Image.FromFile(imagePath))
					{
						exifString = ReadEXIFInImage(image);
						// The search text is used as a regular expression, so characters such as
						// '.' or '*' act as pattern symbols, and the match is case-sensitive. A
						// field that was not found is null, and concatenation treats it as empty.
						if (Regex.IsMatch(exifString[0]+exifString[1], searchString))
						{
							nrMatch = nrMatch + 1;
							// The thumbnail is scaled here, so the window's thread only adds it.
							Image thumbnail = new Bitmap(image, imageList1.ImageSize);
							Invoke((MethodInvoker)delegate 
							{
								addItem(thumbnail, imagePath, exifString[0], exifString[1]);
								labelNrMatches.Text = "Number of matches: "+nrMatch;
							});
						}
					}
				}
				catch (Exception)
				{
				}
				Invoke((MethodInvoker)delegate { progressBar.Value = progressBar.Value + progressStep; });
			}
			Invoke((MethodInvoker)delegate 
			{
				progressBar.Value = progressBar.Maximum;
				buttonSearch.Enabled = true;
			});
		}
		/// <summary>
		/// Returns [description, comment], and either slot may be null. A field whose box is
		/// unchecked starts as already found, so the loop can stop as soon as every wanted field
		/// has been read.
		/// </summary>
		private String[] ReadEXIFInImage(System.Drawing.Image image)
		{
			String[] exifString = new String[2];
			String cstr = "";
			bool cFound = false;
			bool dFound = false;
			if (!checkBoxComment.Checked) cFound = true;
			if (!checkBoxDescription.Checked) dFound = true;

			for (int i = 0; i<image.PropertyItems.Length; i++)
			{ 
				if (image.PropertyItems[i].Id == 270 && checkBoxDescription.Checked)
				{
					PropertyItem[] pi = image.PropertyItems;
					// Several description items are appended together rather than overwritten.
					exifString[0] = exifString[0]+encodingASCII.GetString(pi[i].Value);
					dFound = true;
					if (cFound) break;
				}
				else if (image.PropertyItems[i].Id == 37510 && checkBoxComment.Checked)
				{
					PropertyItem[] pi = image.PropertyItems;
					byte[] b1 = pi[i].Value;
					// Compares the first eight bytes against a fixed header. On a match the whole
					// value is decoded as UTF-16, so those eight bytes become four characters,
					// which Substring(4) removes.
					if (b1[0]==0x55 && b1[1]==0x4E && b1[2]==0x49 && b1[3]==0x43 && b1[4]==0x4F && b1[5]==0x44 && b1[6]==0x45 && b1[7]==0x00)
					{
						cstr = encodingUnicode.GetString(b1);
						exifString[1] = cstr.Substring(4);
						cFound = true;
						if (dFound) break;
					}
					else if (b1[0]==0x41 && b1[1]==0x53 && b1[2]==0x43 && b1[3]==0x49 && b1[4]==0x49 && b1[5]==0x00 && b1[6]==0x00 && b1[7]==0x00)
					{
						cstr = encodingASCII.GetString(b1);
						// The second header is also eight bytes long. Here each byte is one ASCII
						// character, so Substring(8) removes them.
						exifString[1] = cstr.Substring(8);
						cFound = true;
						if (dFound) break;
					}
					else 
					{
						// A value with neither header is decoded as ASCII without trimming
						// anything.
						exifString[1] = encodingASCII.GetString(b1);
						cFound = true;
						if (dFound) break;
					}			
				}
			}
			GC.Collect();
			return exifString;
		}
		void ButtonBrowsDirClick(object sender, System.EventArgs e)
		{
			DialogResult r;
			try 
			{
				// If the stored path makes the dialog throw, the dialog is shown again starting at
				// the drive root. The label changes only when the user confirms with OK.
				folderBrowserDialog.SelectedPath = linkLabelDirectory.Text;
				r = folderBrowserDialog.ShowDialog();
			} 
			catch (Exception) 
			{
				folderBrowserDialog.SelectedPath = @"c:\";
				r = folderBrowserDialog.ShowDialog();
			}
			if (r == DialogResult.OK) 
				linkLabelDirectory.Text = folderBrowserDialog.SelectedPath;
		}
		void CheckBoxSubDirCheckedChanged(object sender, System.EventArgs e)
		{

		}
	
		void LinkLabelDirectoryLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			ButtonBrowsDirClick(null, null);
		}
		void ButtonChangeViewClick(object sender, System.EventArgs e)
		{
			// Cycles Details, then LargeIcon, then List, then back to Details. Any other view also
			// returns to Details.
			if (listView1.View == View.Details) 
			{
				listView1.View = View.LargeIcon;
			}
			else if (listView1.View == View.LargeIcon)
			{
				listView1.View = View.List;
			}
			else 
			{
				listView1.View = View.Details;
			}
		}
		void SizeChanged(object sender, System.EventArgs e)
		{
			columnHeader2.Width = Math.Abs((this.Width - columnHeader1.Width) / 2);
			columnHeader3.Width = Math.Abs((this.Width - columnHeader1.Width) / 2);
		}
		void DoubleClickList(object sender, System.EventArgs e) 
		{
			// Column zero holds the full path that addItem stored.
			String imagePath = listView1.SelectedItems[0].SubItems[0].Text;
			mainForm.ShowPicture(imagePath);	
			mainForm.Focus();
		}

		/// <summary>
		/// Collects files matching *.jpg, recursing into every subfolder when the box is checked. A
		/// folder whose files cannot be listed for lack of access contributes nothing, and the rest
		/// of the search continues.
		/// </summary>
		ArrayList FindJpgFiles(String path) 
		{
			ArrayList list = new ArrayList();
			String extension = "*.jpg";
			// A missing or unreadable folder gives an empty list instead of an exception.
			if (!Directory.Exists(path)) return list;
			try 
			{
				list.AddRange(Directory.GetFiles(path, extension));
			} 
			catch (UnauthorizedAccessException) 
			{
				return list;
			}

			if (checkBoxSubDir.Checked) 
			{
				String[] subDir;
				subDir = Directory.GetDirectories(path);
				for (int i = 0; i < subDir.Length; i++) 
				{
					list.AddRange(FindJpgFiles(subDir[i]));
				}
			}
			return list; 
		}
		public void ShowSearchForm(MainForm mf)
		{
			mainForm = mf;
			Show();
		}

		void SearchFormLoad(object sender, System.EventArgs e)
		{

		}

		public void ClosingForm(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try 
			{
				// Stops a search that is still running before the window goes away, because the
				// worker keeps calling Invoke on this form. Any exception from the abort is
				// ignored, so closing still proceeds.
				if (searchThread != null && searchThread.IsAlive) 
				{
					searchThread.Abort();
				}
			} 
			catch (Exception) 
			{
			}
			    
		}
	}
}
