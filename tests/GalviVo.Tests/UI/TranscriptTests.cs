/*
 * Streams scripted agent events into a chat and checks the transcript built from them. Text chunks
 * merge into message bubbles, and tool rows nest by parent call and change with later events. It
 * also checks edit rows and the write journal, the plan bar, the subagent crew, session notices
 * and usage. The last test covers how a turn's end settles rows still open.
 */
using System.Linq;
using GalviVo.Core;
using GalviVo.Ipc;
using GalviVo.UI.ViewModels;
using Xunit;

namespace GalviVo.Tests.UI
{
    public class TranscriptTests
    {
        [Fact]
        public void BubblesAndToolRowsFollowTheStream()
        {
            var kit = new ChatTestKit().Send(
                "thinking {'text':'Hm'}",
                "text {'text':'Let me '}",
                "text {'text':'look.'}",
                "toolStart {'toolCallId':'r','title':'Read','kind':'read','rawInputJson':'{`path`:`src/a.cs`,`description`:`Find the bug`}'}",
                "toolStart {'toolCallId':'g','parentToolCallId':'r','title':'grep','toolName':'mcp__galvivo__find_symbol'}",
                "toolStart {'toolCallId':'sh','title':'npm test','toolName':'mcp__x__run','rawInputJson':'{`command`:`npm test`}'}",
                "toolProgress {'toolCallId':'g','message':'searching'}",
                "toolOutput {'toolCallId':'g','text':'one\\n'}",
                "toolOutput {'toolCallId':'g','text':'two\\n'}",
                "toolProgress {'toolCallId':'g','message':'still searching'}",
                "toolDone {'toolCallId':'g','success':true}",
                "toolUpdate {'toolCallId':'r','title':'Read\\n  b.cs','rawInputJson':'{`path`:`src/b.cs`}'}",
                "toolDone {'toolCallId':'r','success':false,'message':'out','errorText':'no such file'}",
                "toolDone {'toolCallId':'sh','launchedInBackground':true,'success':true}");
            var chat = kit.Chat;
            var thinking = kit.At<MessageItemViewModel>(0);
            var reply = kit.At<MessageItemViewModel>(1);
            // The two text chunks join into one assistant bubble, and the thinking chunk keeps its
            // own bubble.
            Assert.Equal((MessageRole.Thinking, "Hm", MessageRole.Assistant, "Let me look."), (thinking.Role, thinking.Text, reply.Role, reply.Text));
            Assert.False(chat.IsAgentTyping);

            var read = kit.At<ToolItemViewModel>(2);
            // toolUpdate replaced the title, with its newline and indent collapsed to one space,
            // and the input. The description from the first input stays because the update carried
            // none.
            Assert.Equal(("Read b.cs", "Find the bug", "path: src/b.cs"), (read.Title, read.Description, read.InputDetail));
            var target = read.FileTargets.Single();
            Assert.Equal(("/w/src/b.cs", 0, "src/b.cs"), (target.Path, target.Line, target.DisplayPath));
            // success false gives Failed; the message becomes the output detail and errorText the
            // error detail.
            Assert.Equal((ToolStatus.Failed, "out", "no such file"), (read.Status, read.OutputDetail, read.ErrorDetail));

            var grep = Assert.IsType<ToolItemViewModel>(Assert.Single(read.Children));
            // A galvivo tool name is shown as server/tool in place of the title. Output chunks are
            // concatenated, and progress messages stay out of the output.
            Assert.Equal(("galvivo/find_symbol", ToolStatus.Succeeded, "one\ntwo\n"), (grep.Title, grep.Status, grep.OutputDetail));

            var shell = kit.At<ToolItemViewModel>(3);
            // The row keeps its title despite the mcp__x__ tool name, and launchedInBackground
            // gives Launched rather than Succeeded.
            Assert.Equal(("npm test", ToolStatus.Launched), (shell.Title, shell.Status));
            // Only four top-level rows: the child call is nested under Read.
            Assert.Equal(4, chat.Items.Count);
        }

        [Fact]
        public void EditsPlanAndCrewLandWhereTheyBelong()
        {
            var kit = new ChatTestKit().Send(
                "toolStart {'toolCallId':'e','title':'Edit','kind':'edit'}",
                "edit {'toolCallId':'e','path':'src/a.cs','oldText':'a','newText':'b','editLine':4}",
                "edit {'toolCallId':'e','path':'src/b.cs','oldText':'x','newText':'y'}",
                "edit {'toolCallId':'e','path':'src/b.cs','oldText':'x','newText':'z'}",
                "edit {'toolCallId':'old','path':'/w/c.cs','oldText':'1','newText':'2'}",
                "toolDone {'toolCallId':'e','success':true}",
                "plan {'title':'Fix it','planItems':[{'id':'1','description':'R','status':'completed'},{'id':'2','description':'F','status':'inProgress'}]}",
                "subagents {'subagents':[{'sessionId':'s1','name':'scout','status':'running'}]}",
                "subagents {'subagents':[{'sessionId':'s1','status':'done'}]}",
                "subagentResult {'subagentSessionId':'s1','text':'found it'}");
            var chat = kit.Chat;
            var tool = kit.At<ToolItemViewModel>(0);
            // The first edit of a started call becomes that tool row's Diff, not a row of its own.
            Assert.Equal(("src/a.cs", "src/a.cs", "b"), (tool.Diff.Path, tool.Diff.DisplayPath, tool.Diff.NewText));
            var second = kit.At<EditItemViewModel>(1); // one diff per row
            // The two edits to src/b.cs share one row, which ends with the last new text and takes
            // the call's status from toolDone.
            Assert.Equal(("src/b.cs", "z", ToolStatus.Succeeded), (second.DisplayPath, second.NewText, second.Status));
            // An edit whose call has no row yet is kept with the path as sent.
            Assert.Equal("/w/c.cs", kit.At<EditItemViewModel>(2).Path); // no row of this turn
            // The journal holds each written file once, as a path under /w, in first-write order.
            Assert.Equal(new[] { "/w/src/a.cs", "/w/src/b.cs", "/w/c.cs" }, kit.Journal.Snapshot());

            var plan = kit.At<PlanItemViewModel>(3);
            var fix = plan.Tasks[1];
            Assert.Equal((PlanTaskStatus.InProgress, true), (fix.Status, chat.IsPlanBarVisible));
            chat.DismissPlanBarCommand.Execute(null);
            kit.Send("plan {'planItems':[{'id':'1','description':'R','status':'completed'},{'id':'2','description':'F','status':'completed'}]}");
            Assert.Equal((PlanTaskStatus.Completed, false), (fix.Status, chat.IsPlanBarVisible)); // same object, bar stays closed
            kit.Send("plan {'planItems':[{'id':'2','description':'F','status':'completed'},{'id':'1','description':'R','status':'completed'},{'id':'3','description':'T','status':'pending'}]}");
            Assert.Equal((3, fix, true), (plan.Tasks.Count, plan.Tasks[0], chat.IsPlanBarVisible)); // new task: the bar comes back
            kit.Send("plan {'planItems':[]}");
            // An empty item list marks the plan complete and hides the bar.
            Assert.Equal((true, false), (plan.IsComplete, chat.IsPlanBarVisible));

            var scout = kit.At<CrewItemViewModel>(4).Members.Single();
            // The second crew update has no name but keeps the member, and the result joins it by
            // session id.
            Assert.Equal(("scout", "done", "found it"), (scout.Name, scout.Status, scout.Result));
            // Five items: the tool row, two edit rows, the plan and the crew.
            Assert.Equal(5, chat.Items.Count);
        }

        [Fact]
        public void SessionNoticesUsageAndTurnEnd()
        {
            var kit = new ChatTestKit();
            // Delivered with beforeFirstPrompt, the notice is marked as part of session setup.
            kit.Chat.Deliver(new AgentEventDto { Type = "mcpServerConnected", Title = "galvivo" }, beforeFirstPrompt: true);
            kit.Send(
                "mcpRoster {'mcpRoster':{'servers':[{'name':'galvivo','status':'connected'},{'name':'db','status':'failed'}]}}",
                "mcpRoster {'mcpRoster':{'servers':[{'name':'db','status':'failed'}]}}",
                "mcpBridge {'mcpBridge':{'connected':true,'toolsServed':15,'toolNames':['build_solution'],'toolCalls':2}}",
                "mcpBridge {'mcpBridge':{'connected':false,'toolNames':[],'toolCalls':2}}",
                "text {'text':'hi'}",
                "notice {'message':'careful','noticeLevel':'warning','details':'why'}",
                "error {'message':'boom'}",
                "usage {'usage':{'contextTokens':1000}}",
                "toolStart {'toolCallId':'b1','title':'Bash'}",
                "toolDone {'toolCallId':'b1','launchedInBackground':true}",
                "toolDone {'toolCallId':'b1','launchedInBackground':true}",
                "toolStart {'toolCallId':'b2','title':'Bash'}",
                "toolDone {'toolCallId':'b2','launchedInBackground':true}",
                "backgroundTaskReturned",
                "toolStart {'toolCallId':'open','title':'Grep'}",
                "turnDone {'stopReason':'cancelled','usage':{'totalTokens':5000}}");
            var items = kit.Chat.Items;
            var connected = kit.At<NoticeItemViewModel>(0);
            Assert.Equal((NoticeKind.Info, true), (connected.Kind, connected.IsSessionSetup));
            // Later roster and bridge events replace the earlier ones, so one server is listed and
            // the bridge ends disconnected.
            Assert.Equal((false, 1), (kit.Chat.McpBridge.Connected, kit.Chat.McpRoster.Servers.Count));
            // Item 1 is the hi bubble, so the notices sit at 2 and 3.
            var notice = kit.At<NoticeItemViewModel>(2);
            // CopyText joins the message and its details with a newline.
            Assert.Equal((NoticeKind.Warning, "careful\nwhy"), (notice.Kind, notice.CopyText));
            Assert.Equal(NoticeKind.Error, kit.At<NoticeItemViewModel>(3).Kind);
            // Context tokens come from the usage event, and the total from the turnDone usage.
            Assert.Equal(new UsageDto(1000, 5000), kit.Chat.Usage);
            // A cancelled stop marks the Grep row that was still open as Cancelled.
            Assert.Equal(ToolStatus.Cancelled, items.OfType<ToolItemViewModel>().Last().Status);
            // b1's repeated toolDone counts once and b2 has returned, which leaves one background
            // task in the stop notice.
            Assert.StartsWith("Stopped. 1 background task had", ((NoticeItemViewModel)items.Last()).Message);

            kit.Send("toolStart {'toolCallId':'n','title':'Grep'}", "turnDone {'stopReason':'end_turn'}");
            // An end_turn stop settles the open row as Succeeded instead.
            Assert.Equal(ToolStatus.Succeeded, ((ToolItemViewModel)items.Last()).Status);
        }
    }
}
