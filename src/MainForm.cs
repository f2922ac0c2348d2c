/*
 * Windows Forms viewer that steps through the JPEG files of one folder and edits two EXIF text
 * tags in each. Opening a file, whether from the dialog, the command line or ShowPicture, fills
 * m_pictureList from its folder, makes that folder current and loads the chosen picture; Back and
 * Next wrap around the list. Each move first calls checkSave, which treats the Save button's
 * enabled state as the unsaved-changes flag. Saving sets the tags on the loaded Image, writes it
 * to a temporary file, keeps the first original as an _org copy and rewrites the picture under its
 * own name, so the loaded image must be released before files are moved.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Drawing.Imaging;
using System.Reflection;
using System.IO;

namespace EXIFWriter
{
	/// <summary>
	/// Description of MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Bare file name of the current picture, resolved against the folder made current by
		/// OpenPictureFile; empty means no picture is open, which the navigation handlers check.
		/// </summary>
		String m_fileName="";
		String m_workingDir="";
		/// <summary>
		/// Position of the current picture in m_pictureList, kept in range by the wrapping in the
		/// Back and Next handlers.
		/// </summary>
		int m_index=0;
		String programName="";
		System.IO.FileInfo[] m_pictureList;
		/// <summary>
		/// Property item borrowed from template.dat by makePropertyItem and reused for every new
		/// tag.
		/// </summary>
		System.Drawing.Imaging.PropertyItem propItem=null;
		/// <summary>
		/// Full-size picture as loaded from disk; its file stays open while this is held, so it is
		/// disposed before the file is renamed or rewritten.
		/// </summary>
		System.Drawing.Image image;
		/// <summary>
		/// Search window, created on first use and recreated once disposed.
		/// </summary>
		SearchForm sf=null;
		System.Text.ASCIIEncoding encodingASCII=new ASCIIEncoding();
		System.Text.UnicodeEncoding encodingUnicode=new UnicodeEncoding();
		
		public MainForm()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			// Kept so showImage can build the title as program name plus current file.
			programName=Text;
			buttonWrite.Enabled=false;
			toolTip.SetToolTip( buttonBack, "Show previous picture" );
			toolTip.SetToolTip( buttonNext, "Show next picture" );
			toolTip.SetToolTip( buttonOpen, "Open first picture" );
			toolTip.SetToolTip( buttonSearch, "Open keyword search window" );
			toolTip.SetToolTip( buttonWrite, "Save description and comment" );
		}
		[STAThread]
		public static void Main(string[] args)
		{
			MainForm mf=new MainForm();
			// Loads the picture given on the command line before the message loop starts; a bad
			// path leaves the form empty.
			if( args.Length>0 ) mf.SetStartPicture(args[0]);
			Application.Run( mf );
		}
		
		#region Windows Forms Designer generated code
		private System.ComponentModel.IContainer components;
    	private System.Windows.Forms.Button buttonNext;
    	private System.Windows.Forms.Label label2;
    	private System.Windows.Forms.Button buttonSearch;
    	private System.Windows.Forms.LinkLabel linkLabelWebsite;
    	private System.Windows.Forms.TextBox textBoxUserComment;
    	private System.Windows.Forms.Button buttonOpen;
    	private System.Windows.Forms.PictureBox pictureBox1;
    	private System.Windows.Forms.Label label1;
    	private System.Windows.Forms.ToolTip toolTip;
    	private System.Windows.Forms.Panel panel1;
    	private System.Windows.Forms.TextBox textBoxDescription;
    	private System.Windows.Forms.Button buttonBack;
    	private System.Windows.Forms.Button buttonWrite;
    	private System.Windows.Forms.OpenFileDialog openFileDialog;

		#endregion
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.buttonWrite = new System.Windows.Forms.Button();
			this.buttonBack = new System.Windows.Forms.Button();
			this.textBoxDescription = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.buttonOpen = new System.Windows.Forms.Button();
			this.textBoxUserComment = new System.Windows.Forms.TextBox();
			this.linkLabelWebsite = new System.Windows.Forms.LinkLabel();
			this.buttonSearch = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.buttonNext = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// openFileDialog
			// 
			this.openFileDialog.Filter = "JPEG file|*.jpg";
			this.openFileDialog.Title = "Open JPEG start file";
			// 
			// buttonWrite
			// 
			this.buttonWrite.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.buttonWrite.BackColor = System.Drawing.SystemColors.Control;
			this.buttonWrite.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonWrite.Image = ( (System.Drawing.Image)(resources.GetObject("buttonWrite.Image")));
			this.buttonWrite.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.buttonWrite.Location = new System.Drawing.Point(332, 72);
			this.buttonWrite.Name = "buttonWrite";
			this.buttonWrite.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.buttonWrite.Size = new System.Drawing.Size(80, 24);
			this.buttonWrite.TabIndex = 8;
			this.buttonWrite.Text = "&Save && Next";
			this.buttonWrite.Click += new System.EventHandler(this.ButtonWriteClick);
			// 
			// buttonBack
			// 
			this.buttonBack.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.buttonBack.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonBack.Location = new System.Drawing.Point(148, 72);
			this.buttonBack.Name = "buttonBack";
			this.buttonBack.TabIndex = 3;
			this.buttonBack.Text = "&Back";
			this.buttonBack.Click += new System.EventHandler(this.ButtonBackClick);
			// 
			// textBoxDescription
			// 
			this.textBoxDescription.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.textBoxDescription.Location = new System.Drawing.Point(144, 16);
			this.textBoxDescription.Name = "textBoxDescription";
			this.textBoxDescription.Size = new System.Drawing.Size(400, 21);
			this.textBoxDescription.TabIndex = 5;
			this.textBoxDescription.Text = "";
			this.textBoxDescription.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.UserChangedTextField);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.buttonSearch);
			this.panel1.Controls.Add(this.linkLabelWebsite);
			this.panel1.Controls.Add(this.buttonOpen);
			this.panel1.Controls.Add(this.buttonWrite);
			this.panel1.Controls.Add(this.buttonNext);
			this.panel1.Controls.Add(this.textBoxUserComment);
			this.panel1.Controls.Add(this.textBoxDescription);
			this.panel1.Controls.Add(this.buttonBack);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 362);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(616, 100);
			this.panel1.TabIndex = 9;
			this.panel1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.BackGroundClicked);
			// 
			// label1
			// 
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(36, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "Description";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(616, 462);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.BackGroundClicked);
			// 
			// buttonOpen
			// 
			this.buttonOpen.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.buttonOpen.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOpen.Location = new System.Drawing.Point(472, 72);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.Size = new System.Drawing.Size(72, 23);
			this.buttonOpen.TabIndex = 1;
			this.buttonOpen.Text = "&Open ...";
			this.buttonOpen.Click += new System.EventHandler(this.ButtonOpenClick);
			// 
			// textBoxUserComment
			// 
			this.textBoxUserComment.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.textBoxUserComment.Location = new System.Drawing.Point(144, 40);
			this.textBoxUserComment.Name = "textBoxUserComment";
			this.textBoxUserComment.Size = new System.Drawing.Size(400, 21);
			this.textBoxUserComment.TabIndex = 6;
			this.textBoxUserComment.Text = "";
			this.textBoxUserComment.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.UserChangedTextField);
			// 
			// linkLabelWebsite
			// 
			this.linkLabelWebsite.Location = new System.Drawing.Point(0, 80);
			this.linkLabelWebsite.Name = "linkLabelWebsite";
			this.linkLabelWebsite.TabIndex = 9;
			this.linkLabelWebsite.TabStop = true;
			this.linkLabelWebsite.Text = "phototools.example";
			this.linkLabelWebsite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelWebsiteLinkClicked);
			// 
			// buttonSearch
			// 
			this.buttonSearch.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.buttonSearch.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonSearch.Location = new System.Drawing.Point(36, 56);
			this.buttonSearch.Name = "buttonSearch";
			this.buttonSearch.Size = new System.Drawing.Size(68, 23);
			this.buttonSearch.TabIndex = 10;
			this.buttonSearch.Text = "&Search ...";
			this.buttonSearch.Click += new System.EventHandler(this.ButtonSearchClick);
			// 
			// label2
			// 
			this.label2.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label2.Location = new System.Drawing.Point(36, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 7;
			this.label2.Text = "Comment/Keywords";
			// 
			// buttonNext
			// 
			this.buttonNext.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.buttonNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonNext.Location = new System.Drawing.Point(236, 72);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.TabIndex = 2;
			this.buttonNext.Text = "&Next";
			this.buttonNext.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.KeyDown);
			this.buttonNext.Click += new System.EventHandler(this.ButtonNextClick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.BackColor = System.Drawing.SystemColors.Info;
			this.ClientSize = new System.Drawing.Size(616, 462);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.pictureBox1);
			this.Icon = ( (System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Quick EXIF Writer 2.3";
			this.Resize += new System.EventHandler(this.MainWindowResize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ClosingForm);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		
		/// <summary>
		/// Loads the picture at m_index and shows a copy scaled to the area above the bottom panel,
		/// which overlaps the fill-docked picture box. The old full-size image is disposed first to
		/// release its file, and the old shown copy only after the new one is assigned, so the box
		/// never holds a disposed image.
		/// </summary>
		void showImage(){
			m_fileName=m_pictureList[m_index].Name;
			Text=programName+" - File: "+m_fileName;
			if( image!=null ){
				image.Dispose();
				image=null;
			}
			image=System.Drawing.Image.FromFile(m_fileName);
			Image shown=pictureBox1.Image;
			pictureBox1.Image=MakeImageFit(image,pictureBox1.Width,pictureBox1.Height-panel1.Height);
			if( shown!=null ) shown.Dispose();
		}
		
		/// <summary>
		/// Moves to the next picture, wrapping from the last to index 0; in a 3-picture list, index
		/// 2 becomes 0. Save is disabled before loading so the new picture starts unchanged.
		/// </summary>
		void ButtonNextClick(object sender, System.EventArgs e)
		{
			if( m_fileName=="" ) return;
			checkSave();
			m_index++;
			if( m_index>=m_pictureList.Length ) m_index=0;
			buttonWrite.Enabled=false;
			showImage();
			ReadEXIFInImage();
		}
		/// <summary>
		/// Moves to the previous picture, wrapping from index 0 to the last entry.
		/// </summary>
		void ButtonBackClick(object sender, System.EventArgs e)
		{
			if( m_fileName=="" ) return;
			checkSave();
			m_index--;
			if( m_index<=-1 ) m_index=m_pictureList.Length-1;
			buttonWrite.Enabled=false;
			showImage();
			ReadEXIFInImage();
		}
		/// <summary>
		/// Disables the button before writing so the checkSave inside ButtonNextClick sees no
		/// pending change and does not ask again.
		/// </summary>
		void ButtonWriteClick(object sender, System.EventArgs e)
		{
			buttonWrite.Enabled=false;
			WriteNewDescriptionInImage(textBoxDescription.Text,textBoxUserComment.Text);
			ButtonNextClick(null, null);
		}
		void checkSave(){
			// The Save button doubles as the dirty flag: it is enabled only after a key press in a
			// text field while a picture is open, and disabled after each load or save.
			if( buttonWrite.Enabled==false ) return;
			// No is the default button, so pressing Enter discards the edits.
			if( MessageBox.Show("Do you want to save changes?", "Save changes?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 )==DialogResult.Yes ){
				buttonWrite.Enabled=false;
				WriteNewDescriptionInImage(textBoxDescription.Text,textBoxUserComment.Text);
			}
		}

		/// <summary>
		/// Returns the first installed encoder with the given MIME type, or null if none matches.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String mimeType) 
        {
			int j;
            ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for (j = 0; j < encoders.Length; ++j) 
			{
				if (encoders[j].MimeType == mimeType)
				return encoders[j];
			}
            return null;
        }		
		/// <summary>
		/// Stores the description and comment as tags 270 and 37510 and rewrites the current file.
		/// Existing tags are overwritten; missing ones are added only when the matching text box is
		/// not empty. image is left null when this returns.
		/// </summary>
		private void WriteNewDescriptionInImage(string NewDescription, string NewComment){
			if( image==null ) showImage();
			// Encoded as ASCII with a terminating zero byte; characters outside ASCII become '?'.
			NewDescription=NewDescription+'\x00'; //should be NULL-terminated...
			System.Drawing.Imaging.Encoder enc=System.Drawing.Imaging.Encoder.Transformation;
            ImageCodecInfo codecInfoJpeg = GetEncoderInfo("image/jpeg");
            EncoderParameters encoderParameters;
            EncoderParameter encoderParam;
			byte[] b=encodingASCII.GetBytes(NewDescription);
			//UserComment:
			byte[] UserCommentHeader={0x55,0x4E,0x49,0x43,0x4F,0x44,0x45,0x00};
			// Little-endian UTF-16, two bytes per character, appended after the eight header
			// bytes, so a comment "Hi" gives a 12-byte value. The header is the sequence
			// ReadEXIFInImage tests for in its Unicode branch.
			byte[] utf=encodingUnicode.GetBytes(NewComment);
			byte[] utfWithHeader=new byte[UserCommentHeader.Length+utf.Length];
			for( int i=0; i<UserCommentHeader.Length; i++ ){
				utfWithHeader[i]=UserCommentHeader[i];
			}
			for( int i=0; i<utf.Length; i++ ){
				utfWithHeader[i+UserCommentHeader.Length]=utf[i];
			}
			bool existingDescriptionFound=false;
			bool existingUserCommentFound=false;
			// PropertyItems returns copies, so each match is changed in the copied array and
			// stored back with SetPropertyItem.
			for( int i=0; i<image.PropertyItems.Length; i++ ){
				if( image.PropertyItems[i].Id==270 ){
					PropertyItem[] items=image.PropertyItems;
					items[i].Id=270;
					items[i].Type=2;
					items[i].Len=b.Length;
					items[i].Value=b;
					image.SetPropertyItem(items[i]);
					existingDescriptionFound=true;
				}else if( image.PropertyItems[i].Id==37510 ){
					PropertyItem[] items=image.PropertyItems;
					items[i].Id=37510;
					items[i].Type=7;
					items[i].Len=UserCommentHeader.Length+utf.Length;
					items[i].Value=utfWithHeader;
					image.SetPropertyItem(items[i]);
					existingUserCommentFound=true;
				}
			}
			// PropertyItem has no public constructor, so new tags are built on the shared template
			// object, whose fields are cleared again afterwards.
			if( existingDescriptionFound==false && textBoxDescription.Text.Length>0 ){
				PropertyItem pi=makePropertyItem();
				pi.Id=270;
				pi.Type=2;
				pi.Len=b.Length;
				pi.Value=b;
				image.SetPropertyItem(pi);
				//reset template
				pi.Id=0;
				pi.Type=0;
				pi.Len=0;
				pi.Value=new byte[0];
			}
			if( existingUserCommentFound==false && textBoxUserComment.Text.Length>0 ){
				PropertyItem pi=makePropertyItem();
				pi.Id=37510;
				pi.Type=7;
				pi.Len=UserCommentHeader.Length+utf.Length;
				pi.Value=utfWithHeader;
				image.SetPropertyItem(pi);
				//reset template
				pi.Id=0;
				pi.Type=0;
				pi.Len=0;
				pi.Value=new byte[0];
			}
			// Writes to a temporary file first because the source file is still open through
			// image.
			string filename=m_fileName+"_temp";
			encoderParameters = new EncoderParameters(1);
			// Saved turned 90 degrees here and 270 on the second save, so the turns cancel and the
			// final file keeps its orientation; the Transformation parameter asks the JPEG encoder
			// for its lossless transform rather than a plain re-encode.
			encoderParam=new EncoderParameter(enc, (long)EncoderValue.TransformRotate90);
			encoderParameters.Param[0] = encoderParam;
			image.Save(filename, codecInfoJpeg, encoderParameters);
			// Disposing and collecting releases the file handles before the original is renamed.
			image.Dispose();
			image=null;
			System.GC.Collect();
			//image overschrijven
			string fnOld=m_fileName+"_org";
			// Only the first save makes a backup; later saves leave the existing _org file
			// untouched.
			if( !File.Exists(fnOld) ) File.Move(m_fileName,fnOld);
			image=System.Drawing.Image.FromFile(filename);
			encoderParameters = new EncoderParameters(1);
			encoderParam=new EncoderParameter(enc, (long)EncoderValue.TransformRotate270);
			encoderParameters.Param[0] = encoderParam;
			image.Save(m_fileName, codecInfoJpeg, encoderParameters);
			image.Dispose();
			image=null;
			System.GC.Collect();
			//temp-file verwijderen
			File.Delete(filename);
		}
		/// <summary>
		/// Returns one cached PropertyItem, taken on the first call from the first property of
		/// template.dat beside the executable. Every call returns the same object, so callers set
		/// all fields before use.
		/// </summary>
		PropertyItem makePropertyItem(){
			if( propItem==null ){
				Assembly myAssembly;
				string path;
				// Get the current assembly.
				myAssembly = Assembly.GetExecutingAssembly();
				// Get the location of the manifest for this assembly.
				path = myAssembly.GetModules()[0].FullyQualifiedName;
				path=Path.GetDirectoryName(path);
				if( !path.EndsWith(Path.DirectorySeparatorChar.ToString()) ) path+=Path.DirectorySeparatorChar;
				Image im1=System.Drawing.Image.FromFile(path+"template.dat");
				propItem=im1.PropertyItems[0];
				im1.Dispose();
				//reset template
				propItem.Id=0;
				propItem.Type=0;
				propItem.Len=0;
				propItem.Value=new byte[0];
			}
			return propItem;
		}
		
		/// <summary>
		/// Clears both text boxes, then fills them from tags 270 and 37510 of the loaded image; a
		/// picture without these tags shows empty fields.
		/// </summary>
		private void ReadEXIFInImage(){
			textBoxUserComment.Text="";
			textBoxDescription.Text="";
			for( int i=0; i<image.PropertyItems.Length; i++ ){
				if( image.PropertyItems[i].Id==270 ){
					PropertyItem[] items=image.PropertyItems;
					String tekst=encodingASCII.GetString(items[i].Value);
					textBoxDescription.Text=tekst;
				}else if( image.PropertyItems[i].Id==37510 ){
					PropertyItem[] items=image.PropertyItems;
					byte[] userCommentByte=items[i].Value;
					
					// EXIF-Standard: bytes 1-8 identifying the encoding system used for UserComment field:
					// ASCII 65 83 67 73 73 0 0 0
					// JIS 74 73 83 0 0 0 0 0
					// Unicode 85 78 73 67 79 68 69 0
					// Unidentified undefined
					if( userCommentByte[0]==85 && userCommentByte[1]==78 && userCommentByte[2]==73 && userCommentByte[3]==67 &&
					   userCommentByte[4]==79 && userCommentByte[5]==68 && userCommentByte[6]==69 && userCommentByte[7]==0 ){
						// unicode
						String userCommentTekst=encodingUnicode.GetString(userCommentByte);
						// The whole value, header included, is decoded as UTF-16, so the eight
						// header bytes become four characters, which are dropped.
						textBoxUserComment.Text=userCommentTekst.Substring(4);
					} else if( userCommentByte[0]==65 && userCommentByte[1]==83 && userCommentByte[2]==67 && userCommentByte[3]==73 &&
					   userCommentByte[4]==73 && userCommentByte[5]==0 && userCommentByte[6]==0 && userCommentByte[7]==0 ){
						// ASCII
						String userCommentTekst=encodingASCII.GetString(userCommentByte);
						// Here one byte is one character, so the eight-byte header is eight
						// characters.
						textBoxUserComment.Text=userCommentTekst.Substring(8);
					} else {
						// ASCII?
						String userCommentTekst=encodingASCII.GetString(userCommentByte);
						// With any other prefix the whole value, prefix included, is shown as
						// ASCII text.
						textBoxUserComment.Text=userCommentTekst;
					}
				}
			}
			GC.Collect(); //free all
		}
		private void UserChangedTextField(object sender, KeyPressEventArgs e)
		{
			// Only key presses mark the fields as changed; text pasted with the mouse does not
			// enable saving. Before a picture is opened there is nothing to save to.
			buttonWrite.Enabled=m_fileName!="";
		}
		
		void ButtonOpenClick(object sender, System.EventArgs e)
		{
			checkSave();
			if( openFileDialog.ShowDialog()!=DialogResult.OK ) return;
			// Splits the chosen path at its last separator into bare name and folder.
			m_fileName=openFileDialog.FileName.Substring(openFileDialog.FileName.LastIndexOf(Path.DirectorySeparatorChar)+1);
			m_workingDir=openFileDialog.FileName.Substring(0,openFileDialog.FileName.LastIndexOf(Path.DirectorySeparatorChar));
			OpenPictureFile();
		}
		public void ShowPicture(string fileName){
			checkSave();
			m_fileName=fileName.Substring(fileName.LastIndexOf(Path.DirectorySeparatorChar)+1);
			m_workingDir=fileName.Substring(0,fileName.LastIndexOf(Path.DirectorySeparatorChar));
			OpenPictureFile();
		}
		/// <summary>
		/// Rebuilds m_pictureList from the working folder: one pass counts names ending in .jpg,
		/// .JPG or .Jpg and a second fills the array, setting m_index to the entry named
		/// m_fileName, or 0 if none. For a.jpg, b.JPG, c.Jpg with b.JPG chosen, m_index is 1.
		/// </summary>
		private void OpenPictureFile(){
			m_index=0;
			DirectoryInfo di=new DirectoryInfo( m_workingDir );
			FileInfo[] files=di.GetFiles("*.jpg");
			int count=0;
			foreach(FileInfo fi in files){
				if( fi.Extension==".jpg" || fi.Extension==".JPG" || fi.Extension==".Jpg" ) count++;
			}
			m_pictureList=new FileInfo[count];
			count=0;
			foreach(FileInfo fi in files){
				if( fi.Extension==".jpg" || fi.Extension==".JPG" || fi.Extension==".Jpg" ){
					m_pictureList.SetValue( fi, count++ );if( m_fileName==fi.Name ) m_index=count-1; //set highlighted file
				}
			}
			// showImage loads by bare name, so the folder must be current first.
			Directory.SetCurrentDirectory(m_workingDir);
			buttonWrite.Enabled=false;
			showImage();
			ReadEXIFInImage();
		}
		
		void MainWindowResize(object sender, System.EventArgs e)
		{
			// Reloads at the new size; skipped when nothing is open or the picture box has no
			// area.
			if( File.Exists(m_fileName) && pictureBox1.Width>0 && pictureBox1.Height>0 ) showImage();
		}

		/// <summary>
		/// Makes a bitmap (png,gif,bmp, jpg etc) fit into a given frame,
		/// resizing/resampling it while preserving its proportion.
		/// This method returns a bitmap with equal or smaller height/width than frameHeight and frameWidth.
		/// If frameWidth or frameHeight is not positive, the bitmap is returned unscaled.
		/// </summary>
		/// <param name="bit">The picture</param>
		/// <param name="frameWidth">Max frame width</param>
		/// <param name="frameHeight">Max frame height</param>
		/// <returns>The picture that fits into the closest bounds</returns>
		public Bitmap MakeImageFit(Image bit, int frameWidth, int frameHeight) // resample any bitmap, preserves ratio.
		{
			if( frameWidth<=0 || frameHeight<=0 ) return new Bitmap(bit, bit.Width, bit.Height);
			double h=frameHeight;
			double w=frameWidth;
			double h1=bit.Height;
			double w1=bit.Width;
			double hwanted=1;
			
			// With equal heights the bitmap is copied unscaled unless it is wider than the frame.
			if(h==h1 && w1<=w) return new Bitmap(bit, bit.Width, bit.Height); // no resize required

			// Both branches scale by the height ratio first.
			if(h>h1) // enlarge
			 hwanted=h/h1;
			else    // shrink
			 hwanted=h/h1;
			
			// If the width then overflows, the width ratio is used. Example: 4000x1000 into
			// 800x362 first gives 0.362 and width 1448, so the ratio becomes 0.2 and the result is
			// 800x200; 1600x1200 into the same frame gives 483x362.
			if(w1*hwanted>w){ // if error fix ratio
			 hwanted=w/w1;
			}
			
			return new Bitmap(bit,Convert.ToInt32(hwanted*w1),Convert.ToInt32(hwanted*h1));
		}
		
		public void SetStartPicture(string picture){
			if( picture==null ) return;
			if( picture=="" ) return;
			try{
				// A name with no separator makes LastIndexOf return -1, so the folder Substring
				// throws and the catch leaves nothing open.
				m_fileName=picture.Substring(picture.LastIndexOf(Path.DirectorySeparatorChar)+1);
				m_workingDir=picture.Substring(0,picture.LastIndexOf(Path.DirectorySeparatorChar));
				if( m_fileName!="" && m_workingDir!="" ) OpenPictureFile();
			}catch(Exception){
				m_fileName="";
				m_workingDir="";
			}
		}
		
		void BackGroundClicked(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Moves focus to the Next button, whose KeyPress handler drives keyboard navigation.
			buttonNext.Select();
		}
		
		void KeyDown(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// The typed character's code is compared with Keys values; Backspace, code 8 like
			// Keys.Back, goes back.
			switch((Keys)e.KeyChar){
				case Keys.Left://37:
				case Keys.BrowserBack:
				case Keys.Up://38:
				case Keys.Back:
					ButtonBackClick(null,null);
				break;
			}
			switch((Keys)e.KeyChar){
				case Keys.Right://39:
				case Keys.BrowserForward:
				case Keys.Down://40:
					ButtonNextClick(null,null);
				break;
			}
		}
		void LinkLabelWebsiteLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try{
				// Errors starting the browser are ignored.
				System.Diagnostics.Process.Start("http://phototools.example/quickexifwriter");	
			}catch{}
		}
		
		void ButtonSearchClick(object sender, System.EventArgs e)
		{
			if( sf==null || sf.IsDisposed ) sf=new SearchForm();
			sf.ShowSearchForm(this);
		}
		
		void ClosingForm(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Passes the closing on to the search window; any error from it is ignored so the main
			// form still closes.
			if( sf!=null ){
				try{
					sf.ClosingForm(null, null);
				}catch(Exception){
				}
			}
		}
	}
}
