using System.IO;
using System.Linq;
using EnvDTE;
using GalviVo.Ipc;
using GalviVo.UI.ViewModels;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class StartTests
    {
        [Fact]
        public void AnEditEventOpensTheDiffWithTheOldSideRebuiltOrElseTheFileAtTheEdit()
        {
            // Each SampleHost copies the sample to a fresh temporary folder, so nothing here sees
            // another test's files.
            using var sample = new SampleHost();
            sample.Deliver(new AgentEventDto
            {
                Type = "edit",
                Path = "Sample.Lib/Shapes.cs",
                OldText = "\"a polygon\"",
                NewText = "\"a shape\"",
            });
            var card = sample.Start.Chat.Items.OfType<EditItemViewModel>().Single();
            card.OpenDiffCommand.Execute(null);

            var shown = sample.Host.LastComparison;
            // The right side is the real file in the copy. The left side is a rebuilt file that
            // still holds the old text.
            Assert.Equal(sample.PathOf("Sample.Lib/Shapes.cs"), shown.RightFile);
            string oldSide = File.ReadAllText(shown.LeftFile);
            Assert.Contains("=> \"a polygon\";", oldSide);
            Assert.DoesNotContain("\"a shape\"", oldSide);

            // No old side can be rebuilt when the new text is not in the file: the file opens at the edit's line.
            sample.Deliver(new AgentEventDto { Type = "edit", ToolCallId = "e2", Path = "Sample.Lib/Shapes.cs", OldText = "a", NewText = "not in the file", EditLine = 30 });
            sample.Start.Chat.Items.OfType<EditItemViewModel>().Last().OpenDiffCommand.Execute(null);
            Document editor = sample.Host.Dte.ActiveDocument;
            // Assert.Same shows that the second card opened no comparison: the last one is still
            // the first card's.
            Assert.Same(shown, sample.Host.LastComparison);
            Assert.Equal((sample.PathOf("Sample.Lib/Shapes.cs"), 30), (editor.FullName, ((TextSelection)editor.Selection).CurrentLine));
        }
    }
}
