using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CodeUpdates
{
    public class formCodeUpdateJournal : Form
    {
        /// <summary>
        /// Creates the form on first access and again after each close, because FormClosing clears
        /// the backing field. A new instance reloads the journal file and reapplies the saved
        /// static layout.
        /// </summary>
        public static formCodeUpdateJournal instance
        {
            get
            {
                if (_instance == null) { _instance = new formCodeUpdateJournal(); }
                return _instance;
            }
        }
        private static formCodeUpdateJournal _instance = null;

        /// <summary>
        /// Character index that was at the editor's top-left corner when the window last closed. On
        /// the next first appearance it is used to scroll that text back into view.
        /// </summary>
        public static int ScrollToCaretIndex_Load
        {
            get
            {
                return _intScrollToCaretIndex_Load;
            }
            set
            {
                _intScrollToCaretIndex_Load = value;
            }
        }
        /// <summary>
        /// Caret position saved at close and restored after the scroll, so the restored view and
        /// the caret can be at different places.
        /// </summary>
        public static int SelectionStart_Load
        {
            get
            {
                return _intSelectionStart_Load;
            }
            set
            {
                _intSelectionStart_Load = value;
            }
        }
        private static int _intScrollToCaretIndex_Load = 0;
        private static int _intSelectionStart_Load = 0;

        /// <summary>
        /// The start value int.MinValue is below minus the screen width, so until a real location
        /// is stored the getter replaces it with (10, 10). Any stored X from minus the screen width
        /// upward is kept as is.
        /// </summary>
        public static Point ptLocation_Load
        {
            get
            {
                if (_ptLocation_Load.X < -Screen.PrimaryScreen.Bounds.Width)
                { _ptLocation_Load = new Point(10, 10); }
                return _ptLocation_Load;
            }
            set
            {
                _ptLocation_Load = value;
            }
        }
        /// <summary>
        /// A width under 10 counts as unset, as the initial 1 by 1 size does. It is then replaced
        /// by a quarter of the primary screen width and half its height, for example 480 by 540 on
        /// a 1920 by 1080 screen.
        /// </summary>
        public static Size szSize_Load
        {
            get
            {
                if (_szSize_Load.Width < 10)
                {
                    Size szScreen = Screen.PrimaryScreen.Bounds.Size;
                    _szSize_Load = new Size(szScreen.Width / 4, szScreen.Height / 2);
                }
                return _szSize_Load;
            }
            set
            {
                _szSize_Load = value;
            }
        }
        private static Point _ptLocation_Load = new Point(int.MinValue, int.MinValue);
        private static Size _szSize_Load = new Size(1, 1);

        /// <summary>
        /// The journal editor; it fills the form and holds the text between load and save.
        /// </summary>
        RichTextBox rtx = new RichTextBox();

        /// <summary>
        /// TopMost is taken from the static setting, so a toggle made in an earlier instance
        /// persists. The file is loaded while the form is still hidden, and size, location and
        /// scroll are applied later in VisibleChanged, once the window is shown.
        /// </summary>
        public formCodeUpdateJournal()
        {
            TopMost = TopMostLoad;
            this.Controls.Add(rtx);
            rtx.Dock = DockStyle.Fill;

            // An empty menu is created here and filled anew on every Popup.
            rtx.ContextMenu = new System.Windows.Forms.ContextMenu();
            rtx.ContextMenu.Popup += ContextMenu_Popup;

            rtx.KeyDown += Rtx_KeyDown;

            this.Text = "Code Updates Journal";
            File_Load();

            this.Hide();
            this.VisibleChanged += FormCodeUpdateJournal_VisibleChanged;
            this.FormClosing += FormCodeUpdateJournal_FormClosing;

            this.GotFocus += FormCodeUpdateJournal_GotFocus;
        }

        /// <summary>
        /// Passes focus on to the editor, so typing goes straight into the journal when the form
        /// receives focus.
        /// </summary>
        private void FormCodeUpdateJournal_GotFocus(object sender, EventArgs e)
        {
            rtx.Focus();
        }

        private bool bolFirstAppearance = true;
        /// <summary>
        /// Runs on every show or hide, but the flag limits the layout restore to the first one of
        /// this instance. The caret is first placed at the saved top character and scrolled there,
        /// then moved to the saved caret position without scrolling again, so the earlier view is
        /// kept.
        /// </summary>
        private void FormCodeUpdateJournal_VisibleChanged(object sender, EventArgs e)
        {
            if (bolFirstAppearance)
            {
                this.Size = szSize_Load;
                this.Location = ptLocation_Load;
                rtx.Select(ScrollToCaretIndex_Load, 0);
                rtx.ScrollToCaret();
                rtx.Select(SelectionStart_Load, 0);
                bolFirstAppearance = false;
            }
        }

        /// <summary>
        /// Captures window and editor state into the static fields before saving, so a later
        /// instance can restore them; GetCharFromPosition(0, 0) gives the character at the editor's
        /// top-left corner. Clearing _instance makes the next access to instance build a new form.
        /// </summary>
        private void FormCodeUpdateJournal_FormClosing(object sender, FormClosingEventArgs e)
        {
            szSize_Load = Size;
            ptLocation_Load = this.Location;
            ScrollToCaretIndex_Load = rtx.GetCharFromPosition(new Point(0, 0));
            SelectionStart_Load = rtx.SelectionStart;

            File_Save();
            _instance = null;
        }

        /// <summary>
        /// The first branch requires Control as the only modifier, so Ctrl+Shift+K is not handled
        /// there. Every other modifier state goes to the Escape check.
        /// </summary>
        private void Rtx_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.K:
                        { // Code to handle Ctrl+K
                            // SelectionFont is null when the selection mixes fonts; the style is
                            // then left alone, but the key press is still suppressed. Otherwise a
                            // new Font with the same name and size is built, copying all four
                            // styles and flipping only Strikeout.
                            Font Previous = rtx.SelectionFont;
                            if (Previous != null)
                            {
                                bool bolStrike = !Previous.Strikeout;
                                bool bolUnderline = Previous.Underline;
                                bool bolItalic = Previous.Italic;
                                bool bolBold = Previous.Bold;
                                FontStyle NewStyles = (bolStrike ? FontStyle.Strikeout : 0) | (bolUnderline ? FontStyle.Underline : 0) | (bolItalic ? FontStyle.Italic : 0) | (bolBold ? FontStyle.Bold : 0);
                                Previous = new Font(Previous.Name, Previous.Size, NewStyles);
                                rtx.SelectionFont = Previous;
                            }
                            e.SuppressKeyPress = true; // Prevents the default behavior in some cases
                            break;
                        }
                    case Keys.B:
                        { // Code to handle Ctrl+B
                            // Same pattern as Ctrl+K, flipping only Bold.
                            Font Previous = rtx.SelectionFont;
                            if (Previous != null)
                            {
                                bool bolStrike = Previous.Strikeout;
                                bool bolUnderline = Previous.Underline;
                                bool bolItalic = Previous.Italic;
                                bool bolBold = !Previous.Bold;
                                FontStyle NewStyles = (bolStrike ? FontStyle.Strikeout : 0) | (bolUnderline ? FontStyle.Underline : 0) | (bolItalic ? FontStyle.Italic : 0) | (bolBold ? FontStyle.Bold : 0);
                                Previous = new Font(Previous.Name, Previous.Size, NewStyles);
                                rtx.SelectionFont = Previous;
                            }
                            e.SuppressKeyPress = true; // Prevents the default behavior in some cases
                            break;
                        }
                    case Keys.U:
                        { // Code to handle Ctrl+U
                            // Same pattern as Ctrl+K, flipping only Underline.
                            Font Previous = rtx.SelectionFont;
                            if (Previous != null)
                            {
                                bool bolStrike = Previous.Strikeout;
                                bool bolUnderline = !Previous.Underline;
                                bool bolItalic = Previous.Italic;
                                bool bolBold = Previous.Bold;
                                FontStyle NewStyles = (bolStrike ? FontStyle.Strikeout : 0) | (bolUnderline ? FontStyle.Underline : 0) | (bolItalic ? FontStyle.Italic : 0) | (bolBold ? FontStyle.Bold : 0);
                                Previous = new Font(Previous.Name, Previous.Size, NewStyles);
                                rtx.SelectionFont = Previous;
                            }
                            e.SuppressKeyPress = true; // Prevents the default behavior in some cases
                            break;
                        }
                    case Keys.I:
                        { // Code to handle Ctrl+I
                            // Same pattern as Ctrl+K, flipping only Italic.
                            Font Previous = rtx.SelectionFont;
                            if (Previous != null)
                            {
                                bool bolStrike = Previous.Strikeout;
                                bool bolUnderline = Previous.Underline;
                                bool bolItalic = !Previous.Italic;
                                bool bolBold = Previous.Bold;
                                FontStyle NewStyles = (bolStrike ? FontStyle.Strikeout : 0) | (bolUnderline ? FontStyle.Underline : 0) | (bolItalic ? FontStyle.Italic : 0) | (bolBold ? FontStyle.Bold : 0);
                                Previous = new Font(Previous.Name, Previous.Size, NewStyles);
                                rtx.SelectionFont = Previous;
                            }
                            e.SuppressKeyPress = true; // Prevents the default behavior in some cases
                            break;
                        }
                }
            }
            else switch (e.KeyCode)
                {
                    // Close raises FormClosing, so Escape also saves the journal and the layout.
                    case Keys.Escape:
                        Close();
                        break;
                }
        }

        /// <summary>
        /// Read by each new instance's constructor and written by the menu toggle, so the topmost
        /// choice survives closing the window.
        /// </summary>
        public static bool TopMostLoad
        {
            get
            {
                return _bolTopMostLoad;
            }
            set
            {
                _bolTopMostLoad = value;
            }
        }
        private static bool _bolTopMostLoad = true;

        /// <summary>
        /// The menu is rebuilt on each opening, so the TopMost check mark reflects the window's
        /// current state.
        /// </summary>
        private void ContextMenu_Popup(object sender, EventArgs e)
        {
            rtx.ContextMenu.MenuItems.Clear();

            MenuItem mnuTopMost = new MenuItem("TopMost", mnuTopMost_Click);
            mnuTopMost.Checked = TopMost;
            rtx.ContextMenu.MenuItems.Add(mnuTopMost);
            rtx.ContextMenu.MenuItems.Add(new MenuItem("store current file", mnuStoreCurrentFile_Click));
        }

        /// <summary>
        /// Flips the live window and stores the result in the static setting for later instances.
        /// </summary>
        private void mnuTopMost_Click(object sender, EventArgs e)
        {
            TopMost = !TopMost;
            TopMostLoad = TopMost;
        }

        /// <summary>
        /// Saves first, so the archived copy has the latest edits. The current file is copied to a
        /// name stamped to the minute and then deleted, so File_Load finds no current file and
        /// builds a fresh template. If a file with that stamp already exists, as after a second
        /// archive within the same minute, nothing is copied or deleted.
        /// </summary>
        private void mnuStoreCurrentFile_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Storing current file will create a fresh journal. \r\n\tproceed storing current file?", "store file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                File_Save();
                if (System.IO.File.Exists(FilenameCurrentUpdates))
                {
                    string strFilename = FilenameStamped();
                    if (System.IO.File.Exists(strFilename))
                    {
                        MessageBox.Show("the file already exists - call your local coder");
                        return;
                    }
                    System.IO.File.Copy(FilenameCurrentUpdates, strFilename);
                    if (System.IO.File.Exists(FilenameCurrentUpdates)) System.IO.File.Delete(FilenameCurrentUpdates);
                    File_Load();
                }
            }
        }

        /// <summary>
        /// Current date and time in the long formats of the current culture, joined by a hyphen;
        /// this text heads a new journal.
        /// </summary>
        private static string dateStamp()
        {
            DateTime dt = DateTime.Now;
            return dt.ToLongDateString() + "-" + dt.ToLongTimeString();
        }

        /// <summary>
        /// Appends a four-digit year, then two-digit month, day, hour and minute (yyyyMMdd_HHmm) to
        /// the common prefix. With no seconds in the name, two calls within one minute give the
        /// same name.
        /// </summary>
        private static string FilenameStamped()
        {
            DateTime dt = DateTime.Now;
            return FilenameBase + dt.Year.ToString("0000") + dt.Month.ToString("00") + dt.Day.ToString("00") + "_" +
                dt.Hour.ToString("00") + dt.Minute.ToString("00") + ".rtf";
        }

        /// <summary>
        /// The working journal: the common prefix followed by CurrentUpdates.rtf.
        /// </summary>
        private static string FilenameCurrentUpdates
        {
            get
            {
                return FilenameBase + "CurrentUpdates.rtf";
            }
        }

        /// <summary>
        /// Directory joined with a backslash and the fixed prefix shared by the current and
        /// archived files.
        /// </summary>
        private static string FilenameBase
        {
            get
            {
                return Directory + @"\CodeUpdatesJournal_";
            }
        }

        /// <summary>
        /// An empty value means unset: the first read takes the process working directory and keeps
        /// it, so later changes to the working directory do not move the journal. Setting an empty
        /// string makes the next read query it again.
        /// </summary>
        public static string Directory
        {
            get
            {
                if (_strDirectory.Length == 0)
                {
                    _strDirectory = System.IO.Directory.GetCurrentDirectory();
                }
                return _strDirectory;
            }
            set
            {
                _strDirectory = value;
            }
        }
        private static string _strDirectory = "";

        /// <summary>
        /// Writes the whole editor as RTF, replacing the current file.
        /// </summary>
        private void File_Save()
        {
            rtx.SaveFile(FilenameCurrentUpdates);
        }
        /// <summary>
        /// Loads the current file if present; otherwise fills the editor with a new template, which
        /// reaches disk only on a later save.
        /// </summary>
        private void File_Load()
        {
            if (System.IO.File.Exists(FilenameCurrentUpdates))
            {
                rtx.LoadFile(FilenameCurrentUpdates);
            }
            else
            {
                Rtx_InitFile();
            }
        }

        /// <summary>
        /// Writes a date heading, a line break and two spaces as plain text, moves the caret to the
        /// end and inserts the RTF template there through SelectedRtf, so the heading stays in
        /// front. The template holds a numbered list of seven "fixed bug -" lines and one of six
        /// "new feature -" lines, separated by blank paragraphs.
        /// </summary>
        private void Rtx_InitFile()
        {
            rtx.Text = dateStamp() + "\r\n  ";
            rtx.Select(rtx.Text.Length, 0);
            rtx.SelectedRtf =
@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1033{\fonttbl{\f0\fnil\fcharset0 Calibri;}}
{\*\generator Riched20 10.0.22621}{\*\mmathPr\mdispDef1\mwrapIndent1440 }\viewkind4\uc1 
\pard\sl240\slmult1\f0\fs22\lang9\par
\par

\pard 
{\pntext\f0 1.\tab}{\*\pn\pnlvlbody\pnf0\pnindent0\pnstart1\pndec{\pntxta.}}
\fi-360\li360\sl240\slmult1 fixed bug - \par
{\pntext\f0 2.\tab}fixed bug - \par
{\pntext\f0 3.\tab}fixed bug - \par
{\pntext\f0 4.\tab}fixed bug - \par
{\pntext\f0 5.\tab}fixed bug - \par
{\pntext\f0 6.\tab}fixed bug - \par
{\pntext\f0 7.\tab}fixed bug - \par

\pard\sl240\slmult1\par
\par
\par

\pard 
{\pntext\f0 1.\tab}{\*\pn\pnlvlbody\pnf0\pnindent0\pnstart1\pndec{\pntxta.}}
\fi-360\li360\sl240\slmult1 new feature - \par
{\pntext\f0 2.\tab}new feature - \par
{\pntext\f0 3.\tab}new feature - \par
{\pntext\f0 4.\tab}new feature - \par
{\pntext\f0 5.\tab}new feature - \par
{\pntext\f0 6.\tab}new feature - \par

\pard\sl240\slmult1\par

\pard\sl240\slmult1\par
\par
\par
\par

\pard\sl240\slmult1\par
}
 ";
            rtx.Refresh();
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formCodeUpdateJournal));
            this.SuspendLayout();
            // 
            // formCodeUpdateJournal
            // 
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "formCodeUpdateJournal";
            this.ResumeLayout(false);

        }
    }
}
