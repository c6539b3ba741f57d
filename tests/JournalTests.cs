/*
 * Drives the journal form through reflection: it raises key and popup handlers, reads the private
 * RichTextBox, and answers message boxes from a timer. Each test points the form's static
 * Directory at its own temp folder, then checks the saved RTF files, the form's size, place and
 * TopMost state, and the archive step. The form is a static singleton, and the static settings
 * carry over between instances. For that reason test parallelization is turned off, and Dispose
 * drops the instance so the next test gets a new form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CodeUpdates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JournalTests : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string strDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string FileCurrent => Path.Combine(strDirectory, "CodeUpdatesJournal_CurrentUpdates.rtf");
    /// <summary>
    /// Archive names carry the time to the minute; for example, 14:05 gives a name ending
    /// _1405.rtf.
    /// </summary>
    string FileArchive(DateTime dt) => Path.Combine(strDirectory, "CodeUpdatesJournal_" + dt.ToString("yyyyMMdd_HHmm") + ".rtf");

    public JournalTests()
    {
        Directory.CreateDirectory(strDirectory);
        formCodeUpdateJournal.Directory = strDirectory;
        // The load size and place are preset to a 1×1 form far off screen with TopMost on. J1
        // shows that, without a saved file, the form still takes its default place.
        formCodeUpdateJournal.szSize_Load = new Size(1, 1);
        formCodeUpdateJournal.ptLocation_Load = new Point(int.MinValue, int.MinValue);
        formCodeUpdateJournal.TopMostLoad = true;
    }

    public void Dispose()
    {
        // Closing the form and nulling _instance makes instance build a new form in the next test.
        FieldInfo fldInstance = typeof(formCodeUpdateJournal).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
        ((Form)fldInstance.GetValue(null))?.Close();
        fldInstance.SetValue(null, null);
        Directory.Delete(strDirectory, true);
    }

    static RichTextBox Box(Form form) => (RichTextBox)form.GetType().GetField("rtx", Private).GetValue(form);

    /// <summary>
    /// Invoking the protected OnKeyDown raises the KeyDown handlers without focus or a real
    /// keystroke.
    /// </summary>
    static void Key(Control control, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", Private).Invoke(control, new object[] { new KeyEventArgs(keys) });

    static Menu.MenuItemCollection Popup(RichTextBox rtx)
    {
        // The items are read after OnPopup runs, so anything set when the menu opens is in place.
        typeof(ContextMenu).GetMethod("OnPopup", Private).Invoke(rtx.ContextMenu, new object[] { EventArgs.Empty });
        return rtx.ContextMenu.MenuItems;
    }

    static string Text(string strFile)
    {
        // Loading the file into a RichTextBox yields its plain text. The trailing newline is
        // trimmed before comparing.
        using (var rtx = new RichTextBox()) { rtx.LoadFile(strFile); return rtx.Text.TrimEnd('\n'); }
    }

    static RichTextBox ShownWith(string strText)
    {
        formCodeUpdateJournal.instance.Show();
        RichTextBox rtx = Box(formCodeUpdateJournal.instance);
        rtx.Text = strText;
        return rtx;
    }

    /// <summary>Answers the message boxes to come, in order, from a timer, and keeps their texts.</summary>
    static List<string> Answer(params DialogResult[] answers)
    {
        var lstTexts = new List<string>();
        var lstSeen = new List<Form>();
        var tmr = new Timer { Interval = 50 };
        tmr.Tick += (s, e) =>
        {
            // A modal MessageBox runs its own message loop, so this timer keeps ticking while the
            // clicked item waits. lstSeen stops a box from being answered twice before it closes.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && !lstSeen.Contains(f));
            if (box == null) return;
            lstSeen.Add(box);
            lstTexts.Add((string)box.GetType().GetField("msgbox_text", Private).GetValue(box));
            // The nth box gets the nth answer, and the timer is disposed after the last.
            box.DialogResult = answers[lstTexts.Count - 1];
            if (lstTexts.Count == answers.Length) tmr.Dispose();
        };
        tmr.Start();
        return lstTexts;
    }

    [Fact]
    public void J1_Open_WithoutFile_HoldsDatedTemplate_AndTakesDefaultPlace()
    {
        formCodeUpdateJournal form = formCodeUpdateJournal.instance;
        Assert.Same(form, formCodeUpdateJournal.instance);
        string strText = Box(form).Text;
        Assert.StartsWith(DateTime.Now.ToLongDateString() + "-", strText);
        // The template holds 7 bug lines and 6 feature lines.
        Assert.Equal(7, Regex.Matches(strText, "fixed bug - ").Count);
        Assert.Equal(6, Regex.Matches(strText, "new feature - ").Count);

        form.Show();
        Size szScreen = Screen.PrimaryScreen.Bounds.Size;
        // With no saved file, the form is a quarter of the screen wide and half as high, at 10,10.
        Assert.Equal(new Size(szScreen.Width / 4, szScreen.Height / 2), form.Size);
        Assert.Equal(new Point(10, 10), form.Location);
    }

    [Fact]
    public void J2_CtrlKeys_ToggleOneStyle_AndKeepTheOthers()
    {
        RichTextBox rtx = Box(formCodeUpdateJournal.instance);
        rtx.Text = "some words";
        rtx.SelectAll();
        rtx.SelectionFont = new Font(rtx.Font, FontStyle.Italic);

        Key(rtx, Keys.Control | Keys.B);
        Assert.Equal(FontStyle.Italic | FontStyle.Bold, rtx.SelectionFont.Style);
        Key(rtx, Keys.Control | Keys.U);
        Key(rtx, Keys.Control | Keys.K);
        Assert.Equal(FontStyle.Italic | FontStyle.Bold | FontStyle.Underline | FontStyle.Strikeout, rtx.SelectionFont.Style);
        Key(rtx, Keys.Control | Keys.I);
        Key(rtx, Keys.Control | Keys.B);
        Assert.Equal(FontStyle.Underline | FontStyle.Strikeout, rtx.SelectionFont.Style);
    }

    [Fact]
    public void J3_Escape_SavesAndRemembers_AndTheNextInstanceReopensTheSameWay()
    {
        formCodeUpdateJournal form = formCodeUpdateJournal.instance;
        form.Show();
        form.Size = new Size(300, 200);
        form.Location = new Point(40, 50);
        RichTextBox rtx = Box(form);
        rtx.Text = "first line\nsecond line";
        rtx.Select(5, 0);

        // Escape writes the current file. Afterwards instance gives a new form that restores the
        // text, size, place and the caret at 5.
        Key(rtx, Keys.Escape);
        Assert.Equal("first line\nsecond line", Text(FileCurrent));

        formCodeUpdateJournal next = formCodeUpdateJournal.instance;
        Assert.NotSame(form, next);
        Assert.Equal("first line\nsecond line", Box(next).Text.TrimEnd('\n'));
        next.Show();
        Assert.Equal(new Size(300, 200), next.Size);
        Assert.Equal(new Point(40, 50), next.Location);
        Assert.Equal(5, Box(next).SelectionStart);
    }

    [Fact]
    public void J4_TopMostItem_TogglesAndIsKeptForTheNextInstance()
    {
        formCodeUpdateJournal form = formCodeUpdateJournal.instance;
        form.Show();
        Assert.True(form.TopMost);
        MenuItem mnuTopMost = Popup(Box(form))[0];
        Assert.Equal("TopMost", mnuTopMost.Text);
        Assert.True(mnuTopMost.Checked);

        mnuTopMost.PerformClick();
        Assert.False(form.TopMost);
        Assert.False(Popup(Box(form))[0].Checked);

        form.Close();
        // The unticked TopMost survives the close and applies to the next instance.
        Assert.False(formCodeUpdateJournal.instance.TopMost);
    }

    [Fact]
    public void J5_StoreCurrentFile_No_DoesNothing_Yes_ArchivesAndStartsFresh()
    {
        RichTextBox rtx = ShownWith("done work");

        Answer(DialogResult.No);
        // The second menu item stores the current file; answering No leaves both the text and the
        // folder untouched.
        Popup(rtx)[1].PerformClick();
        Assert.Equal("done work", rtx.Text);
        Assert.Empty(Directory.GetFiles(strDirectory));

        DateTime dtBefore = DateTime.Now;
        Answer(DialogResult.Yes);
        Popup(rtx)[1].PerformClick();
        string strArchive = Assert.Single(Directory.GetFiles(strDirectory));
        // The click may straddle a minute change, so either minute's name is accepted.
        Assert.Contains(strArchive, new[] { dtBefore, DateTime.Now }.Select(FileArchive));
        Assert.Equal("done work", Text(strArchive));
        Assert.Contains("fixed bug - ", rtx.Text);
    }

    [Fact]
    public void J5_StoreCurrentFile_ArchiveNameTaken_SaysSoAndKeepsBoth()
    {
        RichTextBox rtx = ShownWith("done work");
        // Both this minute's and the next minute's names are taken, so the store finds its name in
        // use whichever minute it runs in.
        var lstTaken = new[] { DateTime.Now, DateTime.Now.AddMinutes(1) }.Select(FileArchive).ToList();
        lstTaken.ForEach(strFile => File.WriteAllText(strFile, "older"));

        List<string> lstTexts = Answer(DialogResult.Yes, DialogResult.OK);
        Popup(rtx)[1].PerformClick();
        Assert.Equal("the file already exists - call your local coder", lstTexts[1]);
        Assert.All(lstTaken, strFile => Assert.Equal("older", File.ReadAllText(strFile)));
        Assert.Equal("done work", Text(FileCurrent));
        Assert.Equal("done work", rtx.Text);
    }
}
