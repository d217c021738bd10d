/*
 * Drives the subtitle editor form through real WinForms calls. A form is opened with one text per
 * disc and its menu items are clicked with PerformClick. The modal dialogs it opens are answered
 * from a timer in Answer. The tests cover the per-disc View menu and title, keeping each disc's
 * edits, publishing only edited text until AcceptChanges, the close prompt, and the Find dialog's
 * options and focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Daldelia.SubtitleEditor;
using Xunit;

namespace Daldelia.Tests.SubtitleEditor
{
    [Collection("WinForms")]
    public class FrmMainTests
    {
        // The host's strings that carry numbers; every other key comes back as itself.
        private sealed class Strings : ResourceManager
        {
            public override string GetString(string name)
            {
                // The two format strings take the disc number as {0} and the disc count as {1}, so
                // the title reads, for example, 'disc 1/2'.
                return name == "SubtitleEditor_FrmMain_Menu_View_DiscN" ? "Disc {0}"
                    : name == "SubtitleEditor_FrmMain_Title_DiscNum" ? "disc {0}/{1}" : name;
            }
        }

        /// <summary>
        /// Loads the texts as the discs of one subtitle under a new id and shows the form, so it
        /// counts as visible in Answer. The caller disposes the form.
        /// </summary>
        private static FrmMain Open(params string[] discs)
        {
            FrmMain frm = new FrmMain(new Strings());
            frm.LoadSubtitle(Guid.NewGuid(), "Movie", discs);
            frm.Show();
            return frm;
        }

        private static ToolStripItemCollection Menu(FrmMain frm, int index)
        {
            // Items of the top-level menu at index: the tests use 0 for the menu holding Publish,
            // 1 for Find and Find Next, and 2 for the disc list.
            return ((ToolStripMenuItem)frm.MainMenuStrip.Items[index]).DropDownItems;
        }

        private static RichTextBox Text(FrmMain frm)
        {
            // Single throws unless exactly one RichTextBox sits directly on the form.
            return frm.Controls.OfType<RichTextBox>().Single();
        }

        // Runs open(); each form it then shows goes to the next answer, which must close it. A timer does not
        // tick again inside its own Tick, so an answer that opens a dialog itself answers it with its own call.
        private static List<Form> Answer(Action open, params Action<Form>[] answers)
        {
            // Forms already visible are left alone, so only dialogs opened by open() get answers.
            List<Form> before = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
            List<Form> seen = new List<Form>();
            // This is a WinForms timer, so Tick runs on the UI thread from the message loop that a
            // modal dialog runs while open() is blocked inside it.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Picks one visible form not seen before; forms beyond the number of answers
                    // get no answer.
                    Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !before.Contains(f) && !seen.Contains(f));
                    if ((shown != null) && (seen.Count < answers.Length))
                    {
                        // The form is recorded before its answer runs, so later ticks skip it.
                        seen.Add(shown);
                        answers[seen.Count - 1](shown);
                    }
                };
                timer.Start();
                open();
            }
            // Returns the answered forms in order; an empty list means open() showed no dialog.
            return seen;
        }

        private static void Click(Form dialog, string text)
        {
            // Ampersands for access keys are removed first, so '&Yes' matches 'Yes'.
            dialog.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == text).PerformClick();
        }

        [Fact]
        public void LoadSubtitle_MakesOneViewItemPerDiscAndShowsTheFirst()
        {
            FrmMain frm = Open("one\nA", "two\nB");
            try
            {
                // Disc items are numbered from 1 through the 'Disc {0}' string; the first one is
                // checked and its text is shown.
                Assert.Equal(new[] { "Disc 1", "Disc 2" }, Menu(frm, 2).Cast<ToolStripMenuItem>().Select(i => i.Text));
                Assert.True(((ToolStripMenuItem)Menu(frm, 2)[0]).Checked);
                Assert.Equal("Subtitle Editor - Movie (disc 1/2)", frm.Text);
                Assert.Equal("one\nA", Text(frm).Text);

                // Loading again replaces the disc items instead of adding to them, and Subtitles
                // returns only the new texts.
                frm.LoadSubtitle(Guid.Empty, "Other", new[] { "only" });
                Assert.Single(Menu(frm, 2));
                Assert.Equal("Subtitle Editor - Other (disc 1/1)", frm.Text);
                Assert.Equal(new[] { "only" }, frm.Subtitles);
            }
            finally
            {
                frm.Dispose();
            }
        }

        [Fact]
        public void SwitchingDiscs_KeepsTheEditsOfEachDisc()
        {
            FrmMain frm = Open("one", "two");
            try
            {
                Text(frm).Text = "one edited";
                // Picking disc 2 keeps the edit to disc 1, which comes back when disc 1 is picked
                // again; Subtitles holds the latest text of every disc.
                Menu(frm, 2)[1].PerformClick();
                Assert.Equal("two", Text(frm).Text);
                Assert.Equal("Subtitle Editor - Movie (disc 2/2)", frm.Text);
                Text(frm).Text = "two edited";
                Menu(frm, 2)[0].PerformClick();
                Assert.Equal("one edited", Text(frm).Text);
                Assert.Equal(new[] { "one edited", "two edited" }, frm.Subtitles);
            }
            finally
            {
                frm.Dispose();
            }
        }

        [Fact]
        public void Publish_OnlyWhenEdited_WithTheComment_UntilAcceptChanges()
        {
            FrmMain frm = Open("one", "two");
            try
            {
                List<FrmMain.PublishSubtitleEventArgs> published = new List<FrmMain.PublishSubtitleEventArgs>();
                // The handler calls AcceptChanges, so the published text counts as unedited
                // afterwards.
                frm.PublishSubtitle += (s, e) => { published.Add(e); frm.AcceptChanges(); };
                ToolStripItem publish = Menu(frm, 0)[0];

                // With no edits, Publish shows some other dialog, answered with OK, instead of
                // FrmPublish.
                Assert.IsNotType<FrmPublish>(Answer(publish.PerformClick, f => Click(f, "OK")).Single());
                Text(frm).Text = "one edited";
                // After an edit FrmPublish opens, and Cancel raises no PublishSubtitle event.
                Assert.IsType<FrmPublish>(Answer(publish.PerformClick, f => Click(f, "Cancel")).Single());
                Assert.Empty(published);

                // The comment typed into the dialog's single text box reaches the event along with
                // every disc's text, the second one unedited.
                Answer(publish.PerformClick, f =>
                {
                    f.Controls.OfType<TextBox>().Single().Text = "fixed";
                    Click(f, "OK");
                });
                Assert.Equal("fixed", published.Single().Comment);
                Assert.Equal(new[] { "one edited", "two" }, published.Single().Subtitles);

                // After AcceptChanges, Publish is back to the no-edit dialog and no second event
                // is raised.
                Assert.IsNotType<FrmPublish>(Answer(publish.PerformClick, f => Click(f, "OK")).Single());
                Assert.Single(published);
            }
            finally
            {
                frm.Dispose();
            }
        }

        [Fact]
        public void Closing_WithEditsAsks_CancelKeepsTheFormAndYesPublishes()
        {
            FrmMain frm = Open("one");
            try
            {
                int published = 0;
                frm.PublishSubtitle += (s, e) => published++;
                Text(frm).Text = "one edited";

                // Closing with edits shows one prompt, and Cancel keeps the form open.
                Assert.Single(Answer(frm.Close, f => Click(f, "Cancel")));
                Assert.True(frm.Visible);
                // Yes on the prompt leads on to FrmPublish as the second dialog; after OK one
                // event is raised and the form is still open.
                Assert.IsType<FrmPublish>(Answer(frm.Close, f => Click(f, "Yes"), p => Click(p, "OK")).Last());
                Assert.Equal(1, published);
                Assert.True(frm.Visible);

                frm.AcceptChanges();
                // With changes accepted, Close asks nothing and disposes the form, so the No
                // answer goes unused.
                Assert.Empty(Answer(frm.Close, f => Click(f, "No")));
                Assert.True(frm.IsDisposed);
            }
            finally
            {
                frm.Dispose();
            }
        }

        [Fact]
        public void Find_HonoursMatchCaseAndWholeWord_AndTellsWhenNothingIsFound()
        {
            // Mono's whole-word search only takes words between spaces, so no punctuation touches them here.
            const string text = "Say HELLO to othello and hello there";
            FrmMain frm = Open(text);
            try
            {
                RichTextBox rtb = Text(frm);
                List<int> found = new List<int>();
                List<Form> notFound = null;
                Answer(Menu(frm, 1)[0].PerformClick, f =>
                {
                    FindReplaceDialog dlg = (FindReplaceDialog)f;
                    dlg.FindWhat = "hello";
                    // Each pair is MatchCase then MatchWholeWord. The search restarts at 0 every
                    // time, and the hit is read from the selection start.
                    foreach (bool[] options in new[] { new[] { false, false }, new[] { true, false }, new[] { true, true } })
                    {
                        dlg.MatchCase = options[0];
                        dlg.MatchWholeWord = options[1];
                        rtb.SelectionStart = 0;
                        // The dialog stays open after each search, so all of them run inside this
                        // one answer.
                        dlg.AcceptButton.PerformClick();
                        found.Add(rtb.SelectionStart);
                    }
                    Assert.True(dlg.Visible);
                    dlg.FindWhat = "xyzzy";
                    // A word that is not in the text must show exactly one dialog, answered with
                    // OK.
                    notFound = Answer(dlg.AcceptButton.PerformClick, m => Click(m, "OK"));
                    // The search word is set back to hello before Cancel, so Find Next below
                    // searches for it.
                    dlg.FindWhat = "hello";
                    dlg.CancelButton.PerformClick();
                });
                // Ignoring case finds HELLO first. Matching case skips to the 'hello' inside
                // 'othello'. Adding whole words skips 'othello' and lands on the last 'hello'.
                Assert.Equal(new[] { text.IndexOf("HELLO"), text.IndexOf("hello"), text.LastIndexOf("hello") }, found);
                Assert.Single(notFound);

                // Starting from the 'hello' inside 'othello', Find Next is expected to land on the
                // last 'hello'.
                rtb.SelectionStart = found[1];
                Menu(frm, 1)[1].PerformClick();
                Assert.Equal(text.LastIndexOf("hello"), rtb.SelectionStart);
            }
            finally
            {
                frm.Dispose();
            }
        }

        [Fact]
        public void Find_OpenedAgain_HasTheSearchBoxFocusedWithItsTextSelected()
        {
            FrmMain frm = Open("A one and a two");
            try
            {
                List<string> shown = new List<string>();
                foreach (string word in new[] { "one", "two" })
                {
                    Answer(Menu(frm, 1)[0].PerformClick, f =>
                    {
                        TextBox box = f.Controls.OfType<TextBox>().Single();
                        // Records whether the search box has focus and what text in it is selected
                        // as the dialog opens.
                        shown.Add(box.Focused + " '" + box.SelectedText + "'");
                        // A click on Find Next takes the focus from the box (under Mono, Enter does too).
                        box.Text = word;
                        Button findNext = (Button)f.AcceptButton;
                        // Focus moves to Find Next before the click, as it would with a mouse, so
                        // on reopening the box has to get focus back on its own.
                        findNext.Focus();
                        findNext.PerformClick();
                        f.CancelButton.PerformClick();
                    });
                }
                // The first opening shows an empty, focused box; the second reopens focused with
                // the earlier word 'one' selected.
                Assert.Equal(new[] { "True ''", "True 'one'" }, shown);
            }
            finally
            {
                frm.Dispose();
            }
        }
    }
}
