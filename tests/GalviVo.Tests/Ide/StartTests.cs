using System.IO;
using System.Linq;
using GalviVo.Ipc;
using GalviVo.UI.ViewModels;
using Xunit;

namespace GalviVo.Tests.Ide
{
    [Collection(SampleHost.Collection)]
    public class StartTests
    {
        [Fact]
        public void AnEditEventOpensTheDiffWithTheOldSideRebuilt()
        {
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
            Assert.Equal(sample.PathOf("Sample.Lib/Shapes.cs"), shown.RightFile);
            string oldSide = File.ReadAllText(shown.LeftFile);
            Assert.Contains("=> \"a polygon\";", oldSide);
            Assert.DoesNotContain("\"a shape\"", oldSide);
        }
    }
}
