/*
 * Feeds agent events through ChatTestKit and checks the cards and marks the chat builds from them.
 * It covers a test-run card, a breakpoint card and the edit card's open commands. It also covers
 * the permission glyph on a tool row, the Enter key gestures and walking the tree of nested tool
 * rows. Each open is recorded as a string, so a test can read which opener ran and with which
 * path, text and line.
 */
using System.Linq;
using System.Windows.Input;
using GalviVo.UI.ViewModels;
using GalviVo.UI.Views;
using Xunit;

namespace GalviVo.Tests.UI
{
    public class CardsAndMarksTests
    {
        /// <summary>
        /// Backticks become escaped quotes, so this payload reaches the chat as a JSON string
        /// inside the message. One failure gives a relative file and line, the other an absolute
        /// testFile and testLine.
        /// </summary>
        private const string TestRun = "{`resultKind`:`testRun`,`succeeded`:false,`total`:12,`passed`:10,`failed`:2,`resultsFile`:`/w/r1.trx`,"
            + "`failures`:[{`name`:`T.A`,`message`:`boom`,`file`:`src/T.cs`,`line`:7},{`name`:`T.B`,`testFile`:`/w/T.cs`,`testLine`:9}]}";

        [Fact]
        public void RunTestsResultGivesOneCardAndAOneLineRow()
        {
            // done goes to call t twice. A copy then goes to call sub with hostAuthored false and
            // another results file.
            string done = $"toolDone {{'toolCallId':'t','hostAuthored':true,'message':'{TestRun}'}}";
            var kit = new ChatTestKit().Send("toolStart {'toolCallId':'t'}", done, done,
                "toolStart {'toolCallId':'sub'}", done.Replace("'t'", "'sub'").Replace("true", "false").Replace("r1", "r2"));
            Assert.Equal("12 tests  —  2 failed", kit.At<ToolItemViewModel>(0).OutputDetail);
            var card = Assert.Single(kit.Chat.Items.OfType<TestRunResultItemViewModel>()); // a repeat and a subagent's run add none
            // The repeated result still gets the one-line summary on its row; only the card is
            // withheld.
            Assert.Equal("12 tests  —  2 failed", kit.At<ToolItemViewModel>(2).OutputDetail);
            card.Failures[0].OpenCommand.Execute(null);
            card.Failures[1].OpenCommand.Execute(null);
            // The relative src/T.cs is resolved against the root /w, while testFile is used as
            // given.
            Assert.Equal(new[] { "file /w/src/T.cs 7", "file /w/T.cs 9" }, kit.Opened);
        }

        [Fact]
        public void SetBreakpointResultGivesOneCard()
        {
            const string payload = "{`resultKind`:`breakpoints`,`action`:`set`,`summary`:`Set 1 of 2 breakpoints`,`set`:1,`failed`:1,`requestId`:`q1`,"
                + "`breakpoints`:[{`file`:`/w/a.cs`,`line`:4,`condition`:`x > 1`,`status`:`bound`},{`file`:`/w/b.cs`,`line`:99,`error`:`no code`,`setByAgent`:false}],`notes`:[`b.cs is short`]}";
            string done = $"toolDone {{'toolCallId':'b','hostAuthored':true,'message':'{payload}'}}";
            // The same result delivered twice still yields one card.
            var kit = new ChatTestKit().Send("toolStart {'toolCallId':'b'}", done, done);
            Assert.Equal("Set 1 of 2 breakpoints", kit.At<ToolItemViewModel>(0).OutputDetail);
            var card = Assert.Single(kit.Chat.Items.OfType<BreakpointCardItemViewModel>());
            Assert.Equal(("set", false, "b.cs is short"), (card.Action, card.IsFailed, card.Notes.Single()));
            var (set, refused) = (card.Rows[0], card.Rows[1]);
            // DisplayPath is the file name. A row with no setByAgent field reads as set by the
            // agent, while an explicit false is kept.
            Assert.Equal(("a.cs", 4, "x > 1", true, "no code", false), (set.DisplayPath, set.Line, set.Condition, set.SetByAgent, refused.Error, refused.SetByAgent));
            set.OpenCommand.Execute(null);
            Assert.Equal("file /w/a.cs 4", kit.Opened.Single());
        }

        [Theory]
        [InlineData(true, "at /w/a.cs old>new 12")]
        [InlineData(false, "file /w/a.cs 12")]
        public void EditCardOpensTheDiffAndTheFileAtTheChange(bool withOpenFileAtDiff, string openFileCall)
        {
            // With the third opener left null, OpenFile falls back to the plain file opener at the
            // edit's line.
            var kit = new ChatTestKit(withOpenFileAtDiff).Send("edit {'toolCallId':'e','path':'/w/a.cs','oldText':'old','newText':'new','editLine':12}");
            var card = Assert.IsType<EditItemViewModel>(kit.Chat.Items.Single());
            card.OpenDiffCommand.Execute(null);
            card.OpenFileCommand.Execute(null);
            Assert.Equal(new[] { "diff /w/a.cs old>new 12", openFileCall }, kit.Opened);
        }

        [Theory]
        [InlineData("'permission':{'kind':'deniedByRule','rule':'galvivo/build','rulePersisted':true}", "✗", "Denied", "Permission: refused automatically by a saved rule (galvivo/build).")]
        [InlineData("'permission':{'kind':'allowedByDefaultMode','cautionPrompted':true,'cautionReason':'it deletes files.'}", "»", "Auto", "Permission: allowed by the current permission mode. You were asked because it deletes files.")]
        [InlineData("'permission':{'kind':'42'}", "–", "Unknown", "Permission: unrecognised record.")]
        [InlineData("'permission':null", "–", "Unknown", "Permission: no record — an older conversation, or replayed history.")]
        public void PermissionMarksFollowTheRecord(string permission, string glyph, string tone, string summary)
        {
            var kit = new ChatTestKit().Send("toolStart {'toolCallId':'t','title':'Bash'}");
            var row = (ToolItemViewModel)kit.Chat.Items[0];
            Assert.Null(row.PermissionGlyph); // nothing to say before the call settles
            kit.Send($"toolDone {{'toolCallId':'t','success':true,{permission}}}");
            Assert.Equal((glyph, tone, summary), (row.PermissionGlyph, row.PermissionGlyphTone, row.PermissionSummary));
        }

        [Theory]
        [InlineData(ModifierKeys.None, EnterGesture.Queue)]
        [InlineData(ModifierKeys.Shift, EnterGesture.Newline)]
        [InlineData(ModifierKeys.Control, EnterGesture.NextStep)]
        [InlineData(ModifierKeys.Control | ModifierKeys.Shift, EnterGesture.Now)]
        public void EnterGestureFollowsTheModifiers(ModifierKeys keys, EnterGesture expected)
        {
            // No modifier queues the message, Shift adds a newline, Control goes to the next step
            // and Control with Shift sends it now.
            Assert.Equal(expected, EnterGestures.For(keys));
        }

        [Fact]
        public void TreeNavigationWalksTheBuckets()
        {
            var kit = new ChatTestKit().Send(
                "toolStart {'toolCallId':'a','title':'Task'}",
                "toolStart {'toolCallId':'b','parentToolCallId':'a','title':'Task'}",
                "edit {'toolCallId':'x','parentToolCallId':'b','path':'/w/a.cs','oldText':'1','newText':'2'}",
                "toolStart {'toolCallId':'c','title':'Grep'}");
            var a = (ToolItemViewModel)kit.Chat.Items[0];
            var b = (ToolItemViewModel)a.Children.Single();
            var edit = b.Children.Single();

            // Expanding a row's ancestors also sets, on each ancestor, which child it keeps in
            // view.
            edit.ExpandAncestors();
            Assert.Equal((true, b, true, edit), (a.IsExpanded, a.ChildInView, b.IsExpanded, b.ChildInView));
            // AncestorWithin(null) gives the top-level row. Within a given row it gives that row's
            // child on the edit's path, the edit itself when the row is its parent, and null for a
            // row not on the path.
            Assert.Same(a, edit.AncestorWithin(null));
            Assert.Same(b, edit.AncestorWithin(a));
            Assert.Same(edit, edit.AncestorWithin(b));
            Assert.Null(edit.AncestorWithin(kit.At<ToolItemViewModel>(1)));
            Assert.Same(a, edit.RootAncestor);
        }
    }
}
