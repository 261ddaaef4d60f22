/*
 * Fills the form from one track, fetches its cover art once the window is shown, lets the user
 * pick or type the audio file, then optionally converts it and writes the tags. Two fields carry
 * state between handlers: the choose-file handler sets the conversion flag, and both
 * cover-download paths set the local cover path. The tag handler reads both fields along with the
 * current text of every box. Tagging can only start after the path box holds an existing file. On
 * success the handler raises a static event for the track and closes the dialog.
 */
namespace LantaRel
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    using APICommon.Common;

    using Core;

    /// <summary>
    /// Dialog that writes one track's metadata into an audio file, converting WAV to AIFF first
    /// when needed.
    /// </summary>
    public class TaggingGUI : Form
    {
        #region Fields

        /// <summary>
        /// Set from the picked file's extension and read by the tag handler. It keeps its last
        /// value if the path box is later edited by hand, so a typed path after picking a WAV is
        /// still converted.
        /// </summary>
        private bool _doConversion;

        private readonly DLL_Track _trackToTag;
        private readonly ApplicationLogic _applicationController;
        /// <summary>
        /// Null until a cover download returns a path. A later successful download overwrites it.
        /// Its current value is passed to TrackTAGS when the file is tagged.
        /// </summary>
        private string _downloadedCoverArtPath;
       

        public static event TrackTaggedHandler TrackTaggedEvent;
        private IContainer components;
        private Button TagButton;
        private GroupBox groupBox1;
        private TextBox CoverArt;
        private Label label7;
        private ComboBox Genre;
        private Label label6;
        private TextBox Year;
        private Label label5;
        private TextBox PublishingLabel;
        private Label label4;
        private TextBox Remixer;
        private Label label3;
        private TextBox Artist;
        private Label label2;
        private TextBox Title;
        private Label label1;
        private GroupBox groupBox2;
        private Button CopyTitleToClipboard;
        private Button CopyGenreToClipboard;
        private Button CopyYearToClipboard;
        private Button FetchCoverArt;
        private Button CopyLabelToClipboard;
        private Button CopyRemixerToClipboard;
        private Button CopyArtistToClipboard;
        private Button ChooseFileButton;
        private OpenFileDialog TagFileDialog;
        private TextBox FileToTag;
        private Button CancelTagButton;
        private GroupBox groupBox3;
        private PictureBox CoverArtAvatar;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Each text box gets the capitalised track value, but the window title below uses the raw
        /// title. Every box can be edited before tagging, and the edited text is what gets written.
        /// </summary>
        public TaggingGUI(DLL_Track trackToTag, ApplicationLogic applicationController)
        {
            this.InitializeComponent();            
            this._trackToTag = trackToTag;
            this._applicationController = applicationController;            

           
            this.Title.Text = StringHelper.Capitalise(trackToTag.Title);
            this.Artist.Text = StringHelper.Capitalise(trackToTag.Artist);
            this.Remixer.Text = StringHelper.Capitalise(trackToTag.Remixer);
            this.PublishingLabel.Text = StringHelper.Capitalise(trackToTag.PublishingLabel);

            // The box labelled Release Date gets the full date in year-month-day order, not just
            // the year. This text is later passed to TrackTAGS in the position of the Year box.
            this.Year.Text = trackToTag.ReleaseDate.ToString("yyyy-MM-dd");           

            this.Genre.Items.AddRange(trackToTag.Genres.ToArray());
            // The first genre is selected when the track has any; the user can
            // still type a different value.
            if (this.Genre.Items.Count > 0)
            {
                this.Genre.SelectedIndex = 0;
            }
            
            // The button stays off until FileToTagTextChanged sees a path to an existing file.
            this.TagButton.Enabled = false;
            this.Text = "Tagging " + trackToTag.Title;
        }

        /// <summary>
        /// Runs conversion first when flagged, then tags whatever path results, so a converted file
        /// replaces the chosen WAV as the tagging target.
        /// </summary>
        private void TagButtonClick(object sender, EventArgs e)
        {                          
            var path = this.FileToTag.Text;
            // Disabled before the slow work starts so a second click can't run it twice. Only a
            // change to the path text can enable it again.
            this.TagButton.Enabled = false;

            // This flag is set only when a file is picked through the dialog, not when the path is
            // typed by hand.
            if (this._doConversion)
            {
                this.TagButton.Text = "Converting";
                // The returned path replaces the chosen one. A null result falls through to the
                // conversion error below.
                path = this._applicationController.ConvertWavToAiff(path);
            }

            // A null or missing path is reported as a conversion error, even when no conversion
            // ran.
            if (path != null && File.Exists(path))
            {
                // Every tag value is read from the boxes at this moment. The last TrackTAGS
                // argument is always empty, and the application settings decide whether the file
                // is moved after tagging.
                this.TagButton.Text = "Tagging";              

                // The cover path is null when no cover art was ever downloaded.
                if (ApplicationLogic.TagFile(path, new TrackTAGS(this.Title.Text, this.Artist.Text, this.Remixer.Text, this.PublishingLabel.Text, this.Year.Text, this.Genre.Text, this._downloadedCoverArtPath, ""), this._applicationController.GetApplicationSettings().MoveFileLocationAfterTagging))
                {
                    // This static event is null when nothing is subscribed, and subscribers hear
                    // about tagging from every open dialog.
                    if (TrackTaggedEvent != null)
                    {
                        TrackTaggedEvent.Invoke(this._trackToTag);
                    }

                    // The dialog closes only on success; on failure it stays open to show the
                    // error.
                    this.Close();

                }
                else
                {
                    this.TagButton.Text = "ERROR TAGGING";
                }
               
            }
            else
            {
                this.TagButton.Text = "ERROR CONVERTING";
            }

        }

        /// <summary>
        /// Each copy handler puts the current text of one box on the clipboard, including any edits
        /// the user made.
        /// </summary>
        private void CopyTitleToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.Title.Text);
        }

        private void CopyArtistToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.Artist.Text);
        }

        private void CopyRemixerToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.Remixer.Text);
        }

        private void CopyLabelToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.PublishingLabel.Text);
        }

        private void CopyYearToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.Year.Text);
        }

        private void CopyGenreToClipboardClick(object sender, EventArgs e)
        {
            Clipboard.SetText(this.Genre.Text);
        }
        
        /// <summary>
        /// Handles the fetch button using the URL typed in the cover box. Unlike the automatic
        /// download on show, the preview here loads from the downloaded file.
        /// </summary>
        private void DownloadCoverArt(object sender, EventArgs e)
        {
            var downloadPath = this._applicationController.DownloadCoverArtFromURL(this._trackToTag, this.CoverArt.Text);
            if (downloadPath != null)
            {
                this._downloadedCoverArtPath = downloadPath;
                this.CoverArtAvatar.ImageLocation = this._downloadedCoverArtPath;                
            }
            else
            {
                // Only the preview is cleared; a cover downloaded earlier is still used for
                // tagging.
                this.CoverArtAvatar.ImageLocation = "";
            }
                        
        }

        private void CancelTagButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Picking a file sets the path box, which fires FileToTagTextChanged and may enable the
        /// tag button.
        /// </summary>
        private void ChooseFileButtonClick(object sender, EventArgs e)
        {
            // The dialog result isn't checked. If it is cancelled, FileName keeps its previous
            // value, which is empty the first time.
            this.TagFileDialog.ShowDialog();
           
            this.FileToTag.Text = this.TagFileDialog.FileName;

            // Case-insensitive, so ".WAV" also triggers conversion.
            if (this.TagFileDialog.FileName.ToLower().EndsWith(".wav"))
            {                
                // The doubled ampersand shows as a single "&"; a single one would mark a mnemonic
                // key instead.
                this.TagButton.Text = "Convert && Tag";                
                this._doConversion = true;
            }
            else
            {              
                this.TagButton.Text = "Tag";               
                this._doConversion = false;
            }


        }

        /// <summary>
        /// Runs when the form is first displayed, so the window is already visible while the
        /// download blocks the UI thread.
        /// </summary>
        private void TaggingGUIShown(object sender, EventArgs e)
        {
            // The larger cover URL must be stored on the track before downloading, because the
            // download reads it from there. This also changes the caller's track object.
            this._trackToTag.CoverURL = Tagging.TransformCovertArtPathToLargerImage(this._trackToTag.CoverURL);
            this.DownloadCoverArt();
        }

        /// <summary>
        /// Takes the URL from the track itself. On a null result nothing changes: the cover box
        /// stays as it was and the cover path stays null.
        /// </summary>
        private void DownloadCoverArt()
        {            
            var downloadPath = this._applicationController.DownloadCoverArt(this._trackToTag);
            if (downloadPath != null)
            {
              
                // The preview loads from the URL rather than from the downloaded file.
                this.CoverArt.Text = this._trackToTag.CoverURL;
                this.CoverArtAvatar.ImageLocation = this._trackToTag.CoverURL;              
                this._downloadedCoverArtPath = downloadPath;
                           
            }
        }


       

        /// <summary>
        /// Checks the file system on every keystroke, and also when the choose-file handler sets
        /// the text.
        /// </summary>
        private void FileToTagTextChanged(object sender, EventArgs e)
        {
            // This only ever enables the button. Removing the path does not disable it again.
            if (this.FileToTag.Text != null && !this.FileToTag.Text.Equals("") && File.Exists(this.FileToTag.Text))
            {
                this.TagButton.Enabled = true;
            }
        }

        /// <summary>
        /// Disposes the designer container when one exists, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires every handler used above, including Shown and
        /// the fetch button. The file dialog's first filter is WAV, so the dialog opens listing
        /// convertible files by default.
        /// </summary>
        private void InitializeComponent()
        {
            this.TagButton = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.CopyGenreToClipboard = new System.Windows.Forms.Button();
            this.CopyYearToClipboard = new System.Windows.Forms.Button();
            this.FetchCoverArt = new System.Windows.Forms.Button();
            this.CopyLabelToClipboard = new System.Windows.Forms.Button();
            this.CopyRemixerToClipboard = new System.Windows.Forms.Button();
            this.CopyArtistToClipboard = new System.Windows.Forms.Button();
            this.CopyTitleToClipboard = new System.Windows.Forms.Button();
            this.CoverArt = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.Genre = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.Year = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.PublishingLabel = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.Remixer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.Artist = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.Title = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.FileToTag = new System.Windows.Forms.TextBox();
            this.ChooseFileButton = new System.Windows.Forms.Button();
            this.TagFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.CancelTagButton = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.CoverArtAvatar = new System.Windows.Forms.PictureBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CoverArtAvatar)).BeginInit();
            this.SuspendLayout();
            // 
            // TagButton
            // 
            this.TagButton.Location = new System.Drawing.Point(621, 477);
            this.TagButton.Margin = new System.Windows.Forms.Padding(4);
            this.TagButton.Name = "TagButton";
            this.TagButton.Size = new System.Drawing.Size(128, 28);
            this.TagButton.TabIndex = 0;
            this.TagButton.Text = "Tag";
            this.TagButton.UseVisualStyleBackColor = true;
            this.TagButton.Click += new System.EventHandler(this.TagButtonClick);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.CopyGenreToClipboard);
            this.groupBox1.Controls.Add(this.CopyYearToClipboard);
            this.groupBox1.Controls.Add(this.FetchCoverArt);
            this.groupBox1.Controls.Add(this.CopyLabelToClipboard);
            this.groupBox1.Controls.Add(this.CopyRemixerToClipboard);
            this.groupBox1.Controls.Add(this.CopyArtistToClipboard);
            this.groupBox1.Controls.Add(this.CopyTitleToClipboard);
            this.groupBox1.Controls.Add(this.CoverArt);
            this.groupBox1.Controls.Add(this.label7);
            this.groupBox1.Controls.Add(this.Genre);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.Year);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.PublishingLabel);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.Remixer);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.Artist);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.Title);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(274, 27);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox1.Size = new System.Drawing.Size(475, 332);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Tag Data";
            // 
            // CopyGenreToClipboard
            // 
            this.CopyGenreToClipboard.Location = new System.Drawing.Point(427, 245);
            this.CopyGenreToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyGenreToClipboard.Name = "CopyGenreToClipboard";
            this.CopyGenreToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyGenreToClipboard.TabIndex = 20;
            this.CopyGenreToClipboard.Text = "..";
            this.CopyGenreToClipboard.UseVisualStyleBackColor = true;
            this.CopyGenreToClipboard.Click += new System.EventHandler(this.CopyGenreToClipboardClick);
            // 
            // CopyYearToClipboard
            // 
            this.CopyYearToClipboard.Location = new System.Drawing.Point(191, 244);
            this.CopyYearToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyYearToClipboard.Name = "CopyYearToClipboard";
            this.CopyYearToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyYearToClipboard.TabIndex = 19;
            this.CopyYearToClipboard.Text = "..";
            this.CopyYearToClipboard.UseVisualStyleBackColor = true;
            this.CopyYearToClipboard.Click += new System.EventHandler(this.CopyYearToClipboardClick);
            // 
            // FetchCoverArt
            // 
            this.FetchCoverArt.Image = global::LantaRel.Properties.Resources.download_coverart;
            this.FetchCoverArt.Location = new System.Drawing.Point(427, 292);
            this.FetchCoverArt.Margin = new System.Windows.Forms.Padding(4);
            this.FetchCoverArt.Name = "FetchCoverArt";
            this.FetchCoverArt.Size = new System.Drawing.Size(37, 25);
            this.FetchCoverArt.TabIndex = 18;
            this.FetchCoverArt.UseVisualStyleBackColor = true;
            this.FetchCoverArt.Click += new System.EventHandler(this.DownloadCoverArt);
            // 
            // CopyLabelToClipboard
            // 
            this.CopyLabelToClipboard.Location = new System.Drawing.Point(427, 198);
            this.CopyLabelToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyLabelToClipboard.Name = "CopyLabelToClipboard";
            this.CopyLabelToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyLabelToClipboard.TabIndex = 17;
            this.CopyLabelToClipboard.Text = "..";
            this.CopyLabelToClipboard.UseVisualStyleBackColor = true;
            this.CopyLabelToClipboard.Click += new System.EventHandler(this.CopyLabelToClipboardClick);
            // 
            // CopyRemixerToClipboard
            // 
            this.CopyRemixerToClipboard.Location = new System.Drawing.Point(427, 147);
            this.CopyRemixerToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyRemixerToClipboard.Name = "CopyRemixerToClipboard";
            this.CopyRemixerToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyRemixerToClipboard.TabIndex = 16;
            this.CopyRemixerToClipboard.Text = "..";
            this.CopyRemixerToClipboard.UseVisualStyleBackColor = true;
            this.CopyRemixerToClipboard.Click += new System.EventHandler(this.CopyRemixerToClipboardClick);
            // 
            // CopyArtistToClipboard
            // 
            this.CopyArtistToClipboard.Location = new System.Drawing.Point(427, 100);
            this.CopyArtistToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyArtistToClipboard.Name = "CopyArtistToClipboard";
            this.CopyArtistToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyArtistToClipboard.TabIndex = 15;
            this.CopyArtistToClipboard.Text = "..";
            this.CopyArtistToClipboard.UseVisualStyleBackColor = true;
            this.CopyArtistToClipboard.Click += new System.EventHandler(this.CopyArtistToClipboardClick);
            // 
            // CopyTitleToClipboard
            // 
            this.CopyTitleToClipboard.Location = new System.Drawing.Point(427, 53);
            this.CopyTitleToClipboard.Margin = new System.Windows.Forms.Padding(4);
            this.CopyTitleToClipboard.Name = "CopyTitleToClipboard";
            this.CopyTitleToClipboard.Size = new System.Drawing.Size(37, 25);
            this.CopyTitleToClipboard.TabIndex = 14;
            this.CopyTitleToClipboard.Text = "..";
            this.CopyTitleToClipboard.UseVisualStyleBackColor = true;
            this.CopyTitleToClipboard.Click += new System.EventHandler(this.CopyTitleToClipboardClick);
            // 
            // CoverArt
            // 
            this.CoverArt.Location = new System.Drawing.Point(31, 292);
            this.CoverArt.Margin = new System.Windows.Forms.Padding(4);
            this.CoverArt.Name = "CoverArt";
            this.CoverArt.Size = new System.Drawing.Size(387, 22);
            this.CoverArt.TabIndex = 13;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(28, 271);
            this.label7.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(67, 17);
            this.label7.TabIndex = 12;
            this.label7.Text = "Cover Art";
            // 
            // Genre
            // 
            this.Genre.FormattingEnabled = true;
            this.Genre.Location = new System.Drawing.Point(239, 245);
            this.Genre.Margin = new System.Windows.Forms.Padding(4);
            this.Genre.Name = "Genre";
            this.Genre.Size = new System.Drawing.Size(177, 24);
            this.Genre.TabIndex = 11;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(236, 224);
            this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 17);
            this.label6.TabIndex = 10;
            this.label6.Text = "Genre";
            // 
            // Year
            // 
            this.Year.Location = new System.Drawing.Point(30, 245);
            this.Year.Margin = new System.Windows.Forms.Padding(4);
            this.Year.Name = "Year";
            this.Year.Size = new System.Drawing.Size(153, 22);
            this.Year.TabIndex = 9;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(27, 224);
            this.label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(94, 17);
            this.label5.TabIndex = 8;
            this.label5.Text = "Release Date";
            // 
            // PublishingLabel
            // 
            this.PublishingLabel.Location = new System.Drawing.Point(30, 198);
            this.PublishingLabel.Margin = new System.Windows.Forms.Padding(4);
            this.PublishingLabel.Name = "PublishingLabel";
            this.PublishingLabel.Size = new System.Drawing.Size(387, 22);
            this.PublishingLabel.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(27, 173);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(43, 17);
            this.label4.TabIndex = 6;
            this.label4.Text = "Label";
            // 
            // Remixer
            // 
            this.Remixer.Location = new System.Drawing.Point(30, 147);
            this.Remixer.Margin = new System.Windows.Forms.Padding(4);
            this.Remixer.Name = "Remixer";
            this.Remixer.Size = new System.Drawing.Size(387, 22);
            this.Remixer.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 126);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 17);
            this.label3.TabIndex = 4;
            this.label3.Text = "Remixer";
            // 
            // Artist
            // 
            this.Artist.Location = new System.Drawing.Point(30, 100);
            this.Artist.Margin = new System.Windows.Forms.Padding(4);
            this.Artist.Name = "Artist";
            this.Artist.Size = new System.Drawing.Size(387, 22);
            this.Artist.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 79);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "Artist";
            // 
            // Title
            // 
            this.Title.Location = new System.Drawing.Point(31, 53);
            this.Title.Margin = new System.Windows.Forms.Padding(4);
            this.Title.Name = "Title";
            this.Title.Size = new System.Drawing.Size(387, 22);
            this.Title.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 33);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "Title";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.FileToTag);
            this.groupBox2.Controls.Add(this.ChooseFileButton);
            this.groupBox2.Location = new System.Drawing.Point(16, 380);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox2.Size = new System.Drawing.Size(733, 74);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "File";
            // 
            // FileToTag
            // 
            this.FileToTag.Location = new System.Drawing.Point(31, 34);
            this.FileToTag.Margin = new System.Windows.Forms.Padding(4);
            this.FileToTag.Name = "FileToTag";
            this.FileToTag.Size = new System.Drawing.Size(643, 22);
            this.FileToTag.TabIndex = 1;
            this.FileToTag.TextChanged += new System.EventHandler(this.FileToTagTextChanged);
            // 
            // ChooseFileButton
            // 
            this.ChooseFileButton.Location = new System.Drawing.Point(685, 28);
            this.ChooseFileButton.Margin = new System.Windows.Forms.Padding(4);
            this.ChooseFileButton.Name = "ChooseFileButton";
            this.ChooseFileButton.Size = new System.Drawing.Size(37, 28);
            this.ChooseFileButton.TabIndex = 0;
            this.ChooseFileButton.Text = "..";
            this.ChooseFileButton.UseVisualStyleBackColor = true;
            this.ChooseFileButton.Click += new System.EventHandler(this.ChooseFileButtonClick);
            // 
            // TagFileDialog
            // 
            this.TagFileDialog.Filter = "Convertable Files|*.wav|Taggable Files|*.aiff;*.aif";
            this.TagFileDialog.SupportMultiDottedExtensions = true;
            this.TagFileDialog.Title = "Choose file to tag";
            // 
            // CancelTagButton
            // 
            this.CancelTagButton.Location = new System.Drawing.Point(513, 477);
            this.CancelTagButton.Margin = new System.Windows.Forms.Padding(4);
            this.CancelTagButton.Name = "CancelTagButton";
            this.CancelTagButton.Size = new System.Drawing.Size(100, 28);
            this.CancelTagButton.TabIndex = 3;
            this.CancelTagButton.Text = "Cancel";
            this.CancelTagButton.UseVisualStyleBackColor = true;
            this.CancelTagButton.Click += new System.EventHandler(this.CancelTagButtonClick);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.CoverArtAvatar);
            this.groupBox3.Location = new System.Drawing.Point(16, 27);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(230, 252);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Cover Art";
            // 
            // CoverArtAvatar
            // 
            this.CoverArtAvatar.Location = new System.Drawing.Point(21, 33);
            this.CoverArtAvatar.Name = "CoverArtAvatar";
            this.CoverArtAvatar.Size = new System.Drawing.Size(187, 187);
            this.CoverArtAvatar.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.CoverArtAvatar.TabIndex = 0;
            this.CoverArtAvatar.TabStop = false;
            // 
            // TaggingGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(762, 517);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.CancelTagButton);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.TagButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "TaggingGUI";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = " Tag";
            this.Shown += new System.EventHandler(this.TaggingGUIShown);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.CoverArtAvatar)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion Methods

        #region Delegates

        /// <summary>
        /// Receives the same track object given to the constructor, whose CoverURL the Shown
        /// handler may already have replaced with the larger-image form.
        /// </summary>
        public delegate void TrackTaggedHandler(DLL_Track trackTagged);

        #endregion Delegates
    }
}
