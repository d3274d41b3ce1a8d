/*
 * Checks the breakpoint rules in Breakpoints without a debugger. Prepare validates and normalises
 * a batch of BreakpointSpec values. Tag and its predicates mark which breakpoints the agent placed
 * and in which conversation. Decide picks what to do when a line already holds a breakpoint, and
 * KeyComparer compares file paths. Each test instance builds its own temporary folder holding
 * src/A.cs, so existence checks have a real file to find, and deletes the folder on disposal.
 */
using System;
using System.IO;
using System.Linq;
using GalviVo.Core.Ide;
using Xunit;

namespace GalviVo.Tests.CoreIde
{
    public class BreakpointsTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps repeated or parallel runs from sharing a folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "gv-bp-" + Guid.NewGuid().ToString("N"));

        public BreakpointsTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "src"));
            // The "file not found" case relies on this file existing while src/Missing.cs does
            // not.
            File.WriteAllText(Path.Combine(_root, "src", "A.cs"), "class A {}");
        }

        public void Dispose() => Directory.Delete(_root, true);

        [Theory]
        [InlineData(null, 3, null, null, null, "pass at least one")]
        [InlineData("src/A.cs", 3, null, null, null, "relative path")]
        [InlineData("@src/A.cs", 0, null, null, null, "numbered from 1")]
        [InlineData("@src/A.cs", 3, null, 0, null, "hitCount 0")]
        [InlineData("@src/Missing.cs", 3, null, null, null, "file not found")]
        [InlineData("@src/A.cs", 3, "x > 1", null, null, "has a condition")]
        [InlineData("@src/A.cs", 3, null, null, "x is {x}", "printMessage with")]
        public void PrepareRefusesTheWholeBatch(string file, int line, string condition, int? hitCount, string message, string expected)
        {
            // A null file gives an empty batch. Otherwise a valid spec precedes the faulty one, so
            // the empty Specs shows that one bad entry refuses the whole batch. An "@" prefix
            // roots the path under the temporary folder; without it the path stays relative.
            var specs = file == null ? new BreakpointSpec[0] : new[]
            {
                new BreakpointSpec { File = Path.Combine(_root, "src", "A.cs"), Line = 1 },
                new BreakpointSpec { File = file.StartsWith("@") ? Path.Combine(_root, file.Substring(1)) : file, Line = line, Condition = condition, HitCount = hitCount, PrintMessage = message },
            };
            // With a null root a relative path is refused. With allowExpressions false a
            // condition, or a message with {x}, is refused.
            var batch = Breakpoints.Prepare(specs, null, allowExpressions: false);
            Assert.Contains(expected, batch.Error);
            Assert.Empty(batch.Specs);
        }

        [Fact]
        public void PrepareCanonicalisesAgainstTheRootAndMergesRepeats()
        {
            // The first two specs name the same file and line in different spellings, so Prepare
            // resolves both against _root and merges them with one note. A whitespace-only
            // Condition and an empty PrintMessage count as absent. The merged entry keeps the
            // second spec's message and its trimmed reason.
            var batch = Breakpoints.Prepare(new[]
            {
                new BreakpointSpec { File = "./src/../src/A.cs", Line = 2, Condition = "  ", PrintMessage = "" },
                new BreakpointSpec { File = "src/A.cs", Line = 2, PrintMessage = @"literal \{brace}", Reason = " why " },
                new BreakpointSpec { File = "src/A.cs", Line = 5, Condition = "i == 3" },
            }, _root, allowExpressions: true);

            Assert.Null(batch.Error);
            string expected = Path.Combine(_root, "src", "A.cs");
            Assert.All(batch.Specs, s => Assert.Equal(expected, s.File));
            Assert.Equal(new[] { 2, 5 }, batch.Specs.Select(s => s.Line));
            Assert.Equal(@"literal \{brace}", batch.Specs[0].PrintMessage);
            Assert.Null(batch.Specs[0].Condition);
            Assert.Equal("why", batch.Specs[0].Reason);
            Assert.Equal("i == 3", batch.Specs[1].Condition);
            Assert.Contains("more than once", Assert.Single(batch.Notes));
            // An escaped brace is plain text, so it passes without expressions too.
            Assert.Null(Breakpoints.Prepare(new[] { new BreakpointSpec { File = expected, Line = 1, PrintMessage = @"at \{here}" } }, null, false).Error);
        }

        [Fact]
        public void TagsMarkTheAgentAndItsConversation()
        {
            // The tag carries the conversation id, so "conv-1" and "conv-12" do not match in
            // either direction.
            string tag = Breakpoints.Tag("conv-1");
            Assert.True(Breakpoints.IsAgentTag(tag));
            Assert.True(Breakpoints.IsFromConversation(tag, "conv-1"));
            Assert.False(Breakpoints.IsFromConversation(tag, "conv-12"));
            Assert.False(Breakpoints.IsFromConversation(Breakpoints.Tag("conv-12"), "conv-1"));

            // Without a conversation id the breakpoint is the agent's but no conversation's.
            string anonymous = Breakpoints.Tag(null);
            Assert.True(Breakpoints.IsAgentTag(anonymous));
            Assert.False(Breakpoints.IsFromConversation(anonymous, null));
            Assert.False(Breakpoints.IsFromConversation(anonymous, "conv-1"));

            // Null, a foreign tag, and an agent tag with trailing text are all rejected, so
            // recognising a tag is more than a prefix test.
            Assert.False(Breakpoints.IsAgentTag(null));
            Assert.False(Breakpoints.IsAgentTag("user-tag"));
            Assert.False(Breakpoints.IsAgentTag(anonymous + "x"));
        }

        [Theory]
        [InlineData(false, false, ExistingBreakpointAction.Place)]
        [InlineData(true, true, ExistingBreakpointAction.Replace)]
        [InlineData(true, false, ExistingBreakpointAction.Refuse)]
        public void DecideReplacesOnlyTheAgentsOwn(bool exists, bool mine, ExistingBreakpointAction expected)
        {
            // A breakpoint that exists and is the agent's own is replaced, someone else's is
            // refused, and an empty line gets a new one.
            Assert.Equal(expected, Breakpoints.Decide(exists, mine));
        }

        [Fact]
        public void KeyComparerMatchesOneFileHoweverSpelled()
        {
            string file = Path.Combine(_root, "src", "A.cs");
            // Different case and an "x/.." detour still compare equal, and hash codes agree for an
            // upper-cased path, so the comparer can key a dictionary by file.
            Assert.True(Breakpoints.KeyComparer.Equals(file, Path.Combine(_root, "SRC", "x", "..", "a.cs")));
            Assert.Equal(Breakpoints.KeyComparer.GetHashCode(file), Breakpoints.KeyComparer.GetHashCode(file.ToUpperInvariant()));
            Assert.False(Breakpoints.KeyComparer.Equals(file, Path.Combine(_root, "src", "B.cs")));
            Assert.False(Breakpoints.KeyComparer.Equals(string.Empty, file));
        }
    }
}
