/*
 * Lists the frames of the thread that Ad7DebugEvents last recorded as stopped, and evaluates
 * expressions in a chosen frame through its AD7 stack frame. Frames returns at most MaxFrames
 * entries, each keeping its IDebugStackFrame2 so Evaluate can get that frame's expression context.
 * Evaluate creates one DebugEvalBudget per call and passes it to EvaluateOne and ReadChildren, so
 * top-level expressions and listed children draw from the same units. Each value is classified by
 * DebugValueRules as refused, unavailable or a value with optional children. Every public entry
 * checks it is on the UI thread, and a negative HRESULT from a required call throws through Check.
 */
using System;
using System.Collections.Generic;
using GalviVo.Core.Ide;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide
{
    /// <summary>
    /// Reads the stack of the thread the debugger stopped on and evaluates expressions in one of
    /// its frames through AD7. Without side effects allowed, values are "guarded": the debugger
    /// evaluates with EVAL_NOSIDEEFFECTS and <see cref="DebugValueRules"/> decide what a value
    /// that would need code may report. Main thread only.
    /// </summary>
    internal static class Ad7Evaluator
    {
        /// <summary>Milliseconds the debugger may take for one evaluation.</summary>
        private const uint TimeoutMs = 5000;

        /// <summary>
        /// Frames beyond this depth are not returned.
        /// </summary>
        private const int MaxFrames = 30;

        /// <summary>Children listed under one value.</summary>
        private const int MaxChildren = 25;

        /// <summary>
        /// The same fields are requested for the top value, for enumerated children and for the
        /// child count, so each DEBUG_PROPERTY_INFO carries name, type, value and attributes.
        /// </summary>
        private const enum_DEBUGPROP_INFO_FLAGS InfoFields = enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE
            | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;

        /// <summary>One frame of the stopped thread's stack.</summary>
        public sealed class Frame
        {
            /// <summary>1 is the innermost frame.</summary>
            public int Index { get; init; }
            public string Method { get; init; }
            public string File { get; init; }
            /// <summary>One-based; 0 when the frame has no source.</summary>
            public int Line { get; init; }
            /// <summary>
            /// A frame counts as having source only with both a file name and a positive line.
            /// </summary>
            public bool HasSource => !string.IsNullOrEmpty(File) && Line > 0;
            internal IDebugStackFrame2 Ad7 { get; init; }
        }

        /// <summary>The stack of the thread of the last stop, innermost first; empty when no stop was seen.</summary>
        public static IReadOnlyList<Frame> Frames()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Frames));
            var frames = new List<Frame>();
            var thread = Ad7DebugEvents.StoppedThread;
            // No stop seen yet, or the program ended, gives an empty list rather than an error.
            if (thread == null) return frames;
            // The 10 is the radix, as in the later ParseText, GetPropertyInfo and EnumChildren
            // calls.
            Check(thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | enum_FRAMEINFO_FLAGS.FIF_FRAME, 10, out var frameInfos), "the stack");
            var one = new FRAMEINFO[1];
            uint fetched = 0;
            // Frames are fetched one at a time; the loop ends at MaxFrames, at a non-zero return
            // such as the end of the enumeration, or when nothing was fetched.
            while (frames.Count < MaxFrames && frameInfos.Next(1, one, ref fetched) == 0 && fetched == 1)
            {
                string file = null;
                int line = 0;
                if (one[0].m_pFrame != null && one[0].m_pFrame.GetDocumentContext(out var document) == 0 && document != null)
                {
                    var begin = new TEXT_POSITION[1];
                    if (document.GetName(enum_GETNAME_TYPE.GN_FILENAME, out string name) == 0) file = name;
                    if (document.GetStatementRange(begin, new TEXT_POSITION[1]) == 0) line = (int)begin[0].dwLine + 1;
                }
                // Index follows fetch order, so the innermost frame is 1.
                frames.Add(new Frame { Index = frames.Count + 1, Method = one[0].m_bstrFuncName, File = file, Line = line, Ad7 = one[0].m_pFrame });
            }
            return frames;
        }

        /// <summary>
        /// Evaluates each expression in the frame, with its children. Every evaluation takes a unit
        /// of one <see cref="DebugEvalBudget"/>; <paramref name="cutBy"/> is how many expressions the
        /// spent budget left unevaluated (they are not in the result).
        /// </summary>
        public static IReadOnlyList<DebugEvaluation> Evaluate(Frame frame, IReadOnlyList<string> expressions, bool allowSideEffects, out int cutBy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Evaluate));
            // The context is obtained once and reused for every expression.
            Check(frame.Ad7.GetExpressionContext(out var context), "the frame's expression context");
            // One budget per call: each expression takes a unit here, and each expansion and
            // listed child takes more in ReadChildren.
            var budget = new DebugEvalBudget();
            var results = new List<DebugEvaluation>();
            foreach (string expression in expressions)
            {
                // Once the budget is spent, every remaining expression is skipped and counted in
                // cutBy; for example 5 expressions with 3 results give cutBy 2.
                if (!budget.TryTake()) continue;
                results.Add(EvaluateOne(context, expression, !allowSideEffects, budget));
            }
            cutBy = expressions.Count - results.Count;
            return results;
        }

        private static DebugEvaluation EvaluateOne(IDebugExpressionContext2 context, string expression, bool guarded, DebugEvalBudget budget)
        {
            // A parse failure is reported as Unavailable with the parser's message, or a fixed one
            // when it gives none.
            if (context.ParseText(expression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out var parsed, out string parseError, out _) != 0 || parsed == null)
                return new DebugEvaluation { Expression = expression, Kind = DebugValueKind.Unavailable, Message = parseError ?? "the expression could not be parsed." };
            // Guarded evaluation asks for no side effects; unguarded passes no flags.
            var flags = guarded ? enum_EVALFLAGS.EVAL_NOSIDEEFFECTS : 0;
            if (parsed.EvaluateSync(flags, TimeoutMs, null, out var property) != 0 || property == null)
                return new DebugEvaluation { Expression = expression, Kind = DebugValueKind.Unavailable, Message = "the debugger could not evaluate it." };
            var info = new DEBUG_PROPERTY_INFO[1];
            // Failing to read the evaluated property's info throws instead of returning
            // Unavailable.
            Check(property.GetPropertyInfo(InfoFields, 10, TimeoutMs, null, 0, info), "the value");

            var (hasError, sideEffect, expandable) = Facts(info[0]);
            string type = DebugValueRules.RuntimeTypeName(info[0].bstrType);
            switch (DebugValueRules.Classify(guarded, hasError, sideEffect))
            {
                // A value that would need code is reported as Refused, keeping only its type.
                case DebugValueKind.NeedsCode:
                    return new DebugEvaluation
                    {
                        Expression = expression, Kind = DebugValueKind.Refused, Type = type,
                        Message = "evaluating this would run code in the program, which this tool does not do.",
                    };
                // The debugger's value text is passed on as the message for an unavailable value.
                case DebugValueKind.Unavailable:
                    return new DebugEvaluation
                    {
                        Expression = expression, Kind = DebugValueKind.Unavailable, Type = type, Message = info[0].bstrValue,
                        MayNeedCode = DebugValueRules.MayNeedCode(guarded, hasError, sideEffect),
                    };
            }

            var children = new List<DebugEvaluationChild>();
            DebugOmitted omitted = null;
            var expansion = DebugExpansion.NotExpanded;
            // A summarized array is not enumerated for display; ChildCount only counts its
            // elements, and 0 is used when that count is unknown.
            if (expandable && DebugValueRules.IsSummarizedArray(type))
            {
                // The value's summary ("{int[3]}") stands for the elements.
                expansion = DebugExpansion.Summarized;
                omitted = new DebugOmitted(ChildCount(property) ?? 0, DebugOmissionReason.SummarizedArray, false, null);
            }
            else if (expandable)
            {
                expansion = ReadChildren(property, guarded, budget, children, out omitted);
            }

            // Whether the summary string is shown depends on guarding, expandability and how the
            // expansion went.
            bool reportValue = DebugValueRules.CanReportSummary(guarded, expandable, expansion);
            return new DebugEvaluation
            {
                Expression = expression,
                Kind = DebugValueKind.Value,
                Type = type,
                Value = reportValue ? DebugValueRules.ClampValue(info[0].bstrValue) : null,
                IsExpandable = expandable,
                Children = children,
                Omitted = omitted,
            };
        }

        // Lists the real members under the value, within MaxChildren and the budget.
        private static DebugExpansion ReadChildren(IDebugProperty2 property, bool guarded, DebugEvalBudget budget, List<DebugEvaluationChild> children, out DebugOmitted omitted)
        {
            omitted = null;
            // Opening the expansion itself takes a unit; without one, a single omission is
            // recorded with the same flag set that the cut below uses for an unknown total.
            if (!budget.TryTake())
            {
                omitted = new DebugOmitted(1, DebugOmissionReason.BudgetExhausted, true, null);
                return DebugExpansion.NotExpanded;
            }
            var filter = Guid.Empty;
            // A failed enumeration yields no children and no omission.
            if (property.EnumChildren(InfoFields, 10, ref filter, enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_ALL, null, TimeoutMs, out var members) != 0 || members == null)
                return DebugExpansion.YieldedNothing;
            // The total stays null when the enumerator cannot count its nodes.
            int? total = members.GetCount(out uint count) == 0 ? (int)count : null;
            var one = new DEBUG_PROPERTY_INFO[1];
            int read = 0;
            while (members.Next(1, one, out uint fetched) == 0 && fetched == 1)
            {
                // read counts every fetched node, including synthetic ones skipped below.
                read++;
                var child = Child(one[0], guarded);
                // Synthetic nodes ("Static members", "Raw View") carry no type and are not listed.
                if (!DebugValueRules.IsRealMember(child)) continue;
                // The child limit is checked first, so once MaxChildren are listed no budget unit
                // is taken for the next one.
                DebugOmissionReason? cut = children.Count == MaxChildren ? DebugOmissionReason.ChildLimit
                    : !budget.TryTake() ? DebugOmissionReason.BudgetExhausted : null;
                if (cut != null)
                {
                    // The child in hand is the one left out whose name is known.
                    omitted = new DebugOmitted(total.HasValue ? total.Value - read + 1 : 1, cut.Value, !total.HasValue, new[] { child.Name });
                    break;
                }
                children.Add(child);
            }
            // An expansion that listed nothing but recorded an omission still counts as Expanded.
            return children.Count == 0 && omitted == null ? DebugExpansion.YieldedNothing : DebugExpansion.Expanded;
        }

        private static DebugEvaluationChild Child(DEBUG_PROPERTY_INFO info, bool guarded)
        {
            var (hasError, sideEffect, expandable) = Facts(info);
            // Children are classified by the same rules as the top value.
            var kind = DebugValueRules.Classify(guarded, hasError, sideEffect);
            // A child is not expanded, so a guarded expandable child keeps its summary to itself.
            bool hasValue = kind == DebugValueKind.Value && info.bstrValue != null
                && DebugValueRules.CanReportSummary(guarded, expandable, DebugExpansion.NotExpanded);
            return new DebugEvaluationChild
            {
                Name = info.bstrName,
                Type = DebugValueRules.RuntimeTypeName(info.bstrType),
                Value = hasValue ? DebugValueRules.ClampValue(info.bstrValue) : null,
                IsExpandable = expandable,
                IsProperty = (info.dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_PROPERTY) != 0,
                ValueUnavailable = DebugValueRules.WhyNoValue(kind, hasValue, expandable),
                Message = kind == DebugValueKind.Value ? null : info.bstrValue,
            };
        }

        /// <summary>
        /// Pulls the error, side-effect and expandable bits from the attribute flags.
        /// </summary>
        private static (bool HasError, bool SideEffect, bool Expandable) Facts(DEBUG_PROPERTY_INFO info) =>
            ((info.dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR) != 0, (info.dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_SIDE_EFFECT) != 0,
                (info.dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE) != 0);

        private static int? ChildCount(IDebugProperty2 property)
        {
            var filter = Guid.Empty;
            // Null when enumeration or counting fails, so the caller can fall back to 0.
            return property.EnumChildren(InfoFields, 10, ref filter, enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_ALL, null, TimeoutMs, out var members) == 0
                && members != null && members.GetCount(out uint count) == 0 ? (int)count : null;
        }

        private static void Check(int hr, string what)
        {
            // Only negative HRESULTs are failures; S_OK and other success codes pass.
            if (hr < 0) throw new InvalidOperationException($"the debugger could not give {what} (0x{hr:X8}).");
        }
    }
}
