// Stands in for Visual Studio (the host): its debugger. Breakpoints are kept as Visual Studio keeps
// them; a stop is the host's own state (VisualStudioHost.BreakAt), announced to the advised AD7
// callbacks with a thread whose one frame evaluates C# for real over the given locals (Roslyn
// scripting), refusing calls and assignments when asked for no side effects.
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>What an evaluation's script sees: the frame's locals.</summary>
    public sealed class ScriptGlobals
    {
        internal ScriptGlobals(IDictionary<string, object> locals) { Locals = locals; }

        public IDictionary<string, object> Locals { get; }
    }

    /// <summary>EnvDTE.Debugger and the SVsShellDebugger service (IVsDebugger) in one.</summary>
    internal sealed class DebuggerObject
    {
        private readonly List<IDebugEventCallback2> _callbacks = new List<IDebugEventCallback2>();
        private readonly BreakpointsObject _breakpoints = new BreakpointsObject();

        public dbgDebugMode CurrentMode { get; private set; } = dbgDebugMode.dbgDesignMode;

        public Breakpoints Breakpoints => Automation.As<Breakpoints>(_breakpoints);

        /// <summary>Why the debugger last stopped: at an enabled breakpoint on that line, else paused.</summary>
        public dbgEventReason LastBreakReason { get; private set; } = dbgEventReason.dbgEventReasonNone;

        public Breakpoint BreakpointLastHit { get; private set; }

        /// <summary>
        /// The process reported is the one running this stub, with only ProcessID available; in
        /// Visual Studio it is the process being debugged, with the full EnvDTE.Process members.
        /// </summary>
        public EnvDTE.Process CurrentProcess => CurrentMode == dbgDebugMode.dbgDesignMode ? null : Automation.As<EnvDTE.Process>(new { ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id });

        /// <summary>
        /// A fixed thread named "Main Thread" with ID 1 stands for the current thread, which Visual
        /// Studio takes from the program being debugged; only Name and ID can be read from it.
        /// </summary>
        public EnvDTE.Thread CurrentThread => CurrentMode == dbgDebugMode.dbgDesignMode ? null : Automation.As<EnvDTE.Thread>(new { Name = "Main Thread", ID = 1 });

        public int AdviseDebugEventCallback(object punkDebuggerEvents)
        {
            _callbacks.Add((IDebugEventCallback2)punkDebuggerEvents);
            return 0;
        }

        public int UnadviseDebugEventCallback(object punkDebuggerEvents)
        {
            _callbacks.Remove((IDebugEventCallback2)punkDebuggerEvents);
            return 0;
        }

        internal void BreakAt(string file, int line, string method, IReadOnlyDictionary<string, object> locals)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            file = Path.GetFullPath(file);
            var frame = new FrameObject(file, line, method, locals);
            CurrentMode = dbgDebugMode.dbgBreakMode;
            // The breakpoint counted as hit is matched on file and line alone: its Condition and
            // HitCountTarget are stored but never checked here, whereas Visual Studio stops at a
            // conditional or hit-counted breakpoint only when the condition holds and the count is
            // reached.
            BreakpointLastHit = _breakpoints.Items.FirstOrDefault(b => b.Enabled && b.FileLine == line && string.Equals(b.File, file, StringComparison.OrdinalIgnoreCase));
            LastBreakReason = BreakpointLastHit != null ? dbgEventReason.dbgEventReasonBreakpoint : dbgEventReason.dbgEventReasonUserBreak;
            Guid riid = typeof(IDebugEvent2).GUID;
            // The stop is announced with null engine, process and program, and with an event
            // object whose every method fails with E_NOTIMPL, since it proxies a bare object;
            // Visual Studio passes the objects that raised the stop, so a callback reading them
            // gets nothing here.
            foreach (IDebugEventCallback2 callback in _callbacks.ToList())
                callback.Event(null, null, null, Automation.As<IDebugThread2>(frame), Automation.As<IDebugEvent2>(new object()), ref riid, (uint)enum_EVENTATTRIBUTES.EVENT_SYNC_STOP);
        }
    }

    internal sealed class BreakpointsObject : AutomationList<Breakpoint>
    {
        /// <summary>Adds a file-and-line breakpoint; returns the collection of those added.</summary>
        public Breakpoints Add(string Function, string File, int Line, int Column, string Condition, dbgBreakpointConditionType ConditionType,
            string Language, string Data, int DataCount, string Address, int HitCount, dbgHitCountType HitCountType)
        {
            // Only the file, line, condition and hit count are kept; Function, Column, Language,
            // Data, DataCount, Address and the two type arguments are ignored, and a call giving
            // only Function, which Visual Studio accepts as a function breakpoint, fails here
            // because a null File reaches Path.GetFullPath.
            var breakpoint = Automation.As<Breakpoint2>(new BreakpointObject(this) { File = Path.GetFullPath(File), FileLine = Line, Condition = Condition, HitCountTarget = HitCount });
            Items.Add(breakpoint);
            var added = new BreakpointsObject();
            added.Items.Add(breakpoint);
            return Automation.As<Breakpoints>(added);
        }
    }

    internal sealed class BreakpointObject
    {
        private readonly BreakpointsObject _owner;

        internal BreakpointObject(BreakpointsObject owner) { _owner = owner; }

        public string File { get; set; }
        public int FileLine { get; set; }
        public string Condition { get; set; }
        public int HitCountTarget { get; set; }
        /// <summary>
        /// Always true and read-only in this stub, unlike Visual Studio, where Enabled can be set
        /// to false; so the Enabled test in BreakAt never leaves a breakpoint out here.
        /// </summary>
        public bool Enabled => true;
        public string Tag { get; set; } = "";
        public string Message { get; set; } = "";
        public bool BreakWhenHit { get; set; } = true;

        public void Delete()
        {
            _owner.Items.RemoveAll(b => Automation.TargetOf<BreakpointObject>(b) == this);
        }
    }

    /// <summary>An AD7 enumerator (IEnumDebugFrameInfo2, IEnumDebugPropertyInfo2).</summary>
    internal sealed class Ad7Enum<T>
    {
        private readonly T[] _items;
        private int _next;

        internal Ad7Enum(T[] items) { _items = items; }

        public int GetCount(out uint pcelt)
        {
            pcelt = (uint)_items.Length;
            return 0;
        }

        public int Next(uint celt, T[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && _next < _items.Length) rgelt[pceltFetched++] = _items[_next++];
            return pceltFetched == celt ? 0 : 1;
        }
    }

    /// <summary>The stopped thread with its one frame, its document context and its expression context (AD7).</summary>
    internal sealed class FrameObject
    {
        private readonly string _file, _method;
        private readonly int _line;
        private readonly Dictionary<string, object> _locals;
        private ScriptState<object> _state;

        internal FrameObject(string file, int line, string method, IReadOnlyDictionary<string, object> locals)
        {
            _file = file;
            _line = line;
            _method = method;
            _locals = locals.ToDictionary(l => l.Key, l => l.Value);
        }

        public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
        {
            var info = new FRAMEINFO { m_bstrFuncName = _method, m_pFrame = Automation.As<IDebugStackFrame2>(this) };
            ppEnum = Automation.As<IEnumDebugFrameInfo2>(new Ad7Enum<FRAMEINFO>(new[] { info }));
            return 0;
        }

        public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
        {
            ppCxt = Automation.As<IDebugDocumentContext2>(this);
            return 0;
        }

        public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
        {
            pbstrFileName = _file;
            return 0;
        }

        /// <summary>The stopped line, 0-based.</summary>
        public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
        {
            pBegPosition[0] = pEndPosition[0] = new TEXT_POSITION { dwLine = (uint)(_line - 1) };
            return 0;
        }

        public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
        {
            ppExprCxt = Automation.As<IDebugExpressionContext2>(this);
            return 0;
        }

        public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
        {
            Diagnostic error = SyntaxFactory.ParseExpression(pszCode ?? "").GetDiagnostics().FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
            ppExpr = error == null ? Automation.As<IDebugExpression2>(new Expression(this, pszCode)) : null;
            pbstrError = error?.GetMessage(CultureInfo.InvariantCulture);
            pichError = (uint)(error?.Location.SourceSpan.Start ?? 0);
            return error == null ? 0 : unchecked((int)0x80004005);
        }

        /// <summary>Evaluates over the locals; what an evaluation assigns stays for the next.</summary>
        private Value Evaluate(string code, bool noSideEffects, uint timeout)
        {
            bool sideEffects = SyntaxFactory.ParseExpression(code).DescendantNodesAndSelf().Any(n => n is InvocationExpressionSyntax || n is AssignmentExpressionSyntax
                || n is BaseObjectCreationExpressionSyntax || n is AwaitExpressionSyntax || n.IsKind(SyntaxKind.PreIncrementExpression) || n.IsKind(SyntaxKind.PreDecrementExpression)
                || n.IsKind(SyntaxKind.PostIncrementExpression) || n.IsKind(SyntaxKind.PostDecrementExpression));
            if (noSideEffects && sideEffects) return Value.Error(code, "This expression causes side effects and will not be evaluated", sideEffect: true);
            var run = Task.Run(() => Run(code));
            try
            {
                if (!run.Wait((int)timeout)) return Value.Error(code, "Evaluation timed out");
                return run.Result;
            }
            catch (AggregateException e) when (e.InnerException is CompilationErrorException compile)
            {
                return Value.Error(code, $"error {compile.Diagnostics[0].Id}: {compile.Diagnostics[0].GetMessage(CultureInfo.InvariantCulture)}");
            }
            catch (AggregateException e)
            {
                return Value.Error(code, $"'{code}' threw an exception of type '{e.InnerException.GetType().FullName}'");
            }
        }

        private Value Run(string code)
        {
            lock (_locals)
            {
                if (_state == null)
                {
                    // Each usable local becomes a script variable of its runtime type.
                    var locals = _locals.Where(l => SyntaxFacts.IsValidIdentifier(l.Key)).ToList();
                    var options = ScriptOptions.Default.AddImports("System", "System.Linq", "System.Collections.Generic")
                        .AddReferences(locals.Where(l => l.Value != null).SelectMany(l => Assemblies(l.Value.GetType())).Append(typeof(ScriptGlobals).Assembly).Distinct());
                    string declarations = string.Concat(locals.Select(l =>
                    {
                        string type = l.Value == null || !l.Value.GetType().IsVisible ? "object" : Value.TypeName(l.Value.GetType());
                        return $"{type} @{l.Key} = ({type})Locals[\"{l.Key}\"];\n";
                    }));
                    _state = CSharpScript.RunAsync(declarations, options, new ScriptGlobals(_locals), typeof(ScriptGlobals)).GetAwaiter().GetResult();
                }
                _state = _state.ContinueWithAsync(code).GetAwaiter().GetResult();
                Compilation compilation = _state.Script.GetCompilation();
                SyntaxTree tree = compilation.SyntaxTrees.Last();
                var statement = tree.GetRoot().DescendantNodes().OfType<GlobalStatementSyntax>().LastOrDefault()?.Statement as ExpressionStatementSyntax;
                ITypeSymbol type = statement == null ? null : compilation.GetSemanticModel(tree).GetTypeInfo(statement.Expression).Type;
                return type?.SpecialType == SpecialType.System_Void ? Value.Error(code, "Expression has been evaluated and has no value", type: "void", error: false)
                    : Value.Of(code, code, _state.ReturnValue, type?.ToDisplayString());
            }
        }

        private static IEnumerable<Assembly> Assemblies(Type type) =>
            new[] { type.Assembly }.Concat(type.HasElementType ? Assemblies(type.GetElementType()) : type.GetGenericArguments().SelectMany(Assemblies)).Where(a => !a.IsDynamic && a.Location.Length > 0);

        private sealed class Expression
        {
            private readonly FrameObject _frame;
            private readonly string _code;

            internal Expression(FrameObject frame, string code) { _frame = frame; _code = code; }

            public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
            {
                ppResult = Automation.As<IDebugProperty2>(_frame.Evaluate(_code, (dwFlags & enum_EVALFLAGS.EVAL_NOSIDEEFFECTS) != 0, dwTimeout));
                return 0;
            }
        }
    }

    /// <summary>A value as the C# expression evaluator shows it (IDebugProperty2).</summary>
    internal sealed class Value
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;
        private static readonly Microsoft.CSharp.CSharpCodeProvider CSharp = new Microsoft.CSharp.CSharpCodeProvider();
        private object _value;
        private string _name, _fullName, _type, _text;
        private enum_DBG_ATTRIB_FLAGS _attributes;

        internal static Value Error(string expression, string message, bool sideEffect = false, string type = null, bool error = true) => new Value
        {
            _name = expression, _fullName = expression, _text = message, _type = type,
            _attributes = (error ? enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR : 0) | (sideEffect ? enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_SIDE_EFFECT : 0),
        };

        /// <summary>A value; its type reads "Declared {Runtime}" when the two differ.</summary>
        internal static Value Of(string name, string fullName, object value, string declared, bool property = false)
        {
            string runtime = value == null ? null : TypeName(value.GetType());
            bool expandable = !IsScalar(value) && (value is IList list ? list.Count > 0 : value.GetType().GetFields(Members).Length + value.GetType().GetProperties(Members).Length > 0);
            return new Value
            {
                _value = value, _name = name, _fullName = fullName, _text = Text(value),
                _type = declared == null || runtime == null || declared == runtime ? declared ?? runtime ?? "object" : $"{declared} {{{runtime}}}",
                _attributes = (property ? enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_PROPERTY : enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_DATA) | (expandable ? enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE : 0),
            };
        }

        internal static string TypeName(Type type) => CSharp.GetTypeOutput(new CodeTypeReference(type));

        public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
        {
            pPropertyInfo[0] = Info();
            return 0;
        }

        /// <summary>The elements of an array or list, else the public fields and properties by name.</summary>
        public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
        {
            IEnumerable<Value> children = Enumerable.Empty<Value>();
            if (_value is IList list)
            {
                string element = list is Array ? TypeName(list.GetType().GetElementType()) : null;
                children = list.Cast<object>().Select((item, i) => Of($"[{i}]", $"{_fullName}[{i}]", item, element));
            }
            else if (!IsScalar(_value))
            {
                var fields = _value.GetType().GetFields(Members).Select(f => (f.Name, Type: f.FieldType, Read: (Func<object>)(() => f.GetValue(_value)), Property: false));
                var properties = _value.GetType().GetProperties(Members).Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .Select(p => (p.Name, Type: p.PropertyType, Read: (Func<object>)(() => p.GetValue(_value)), Property: true));
                children = fields.Concat(properties).OrderBy(m => m.Name, StringComparer.Ordinal).Select(m =>
                {
                    try
                    {
                        return Of(m.Name, $"{_fullName}.{m.Name}", m.Read(), TypeName(m.Type), m.Property);
                    }
                    catch (TargetInvocationException e)
                    {
                        return Error(m.Name, $"'{_fullName}.{m.Name}' threw an exception of type '{e.InnerException.GetType().FullName}'", type: TypeName(m.Type));
                    }
                });
            }
            ppEnum = Automation.As<IEnumDebugPropertyInfo2>(new Ad7Enum<DEBUG_PROPERTY_INFO>(children.Select(c => c.Info()).ToArray()));
            return 0;
        }

        private DEBUG_PROPERTY_INFO Info() => new DEBUG_PROPERTY_INFO { bstrName = _name, bstrType = _type, bstrValue = _text, dwAttrib = _attributes };

        private static bool IsScalar(object value) => value == null || value is string || value is decimal || value is Enum || value.GetType().IsPrimitive;

        private static string Text(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
                case char c: return $"{(int)c} '{c}'";
                case bool b: return b ? "true" : "false";
                case IFormattable n when IsScalar(value): return n.ToString(value is double || value is float ? "R" : null, CultureInfo.InvariantCulture);
                case Array a: return $"{{{TypeName(a.GetType().GetElementType())}[{a.Length}]}}";
            }
            Type declaring = value.GetType().GetMethod("ToString", Type.EmptyTypes)?.DeclaringType;
            return "{" + (declaring == typeof(object) || declaring == typeof(ValueType) ? TypeName(value.GetType()) : value.ToString()) + "}";
        }
    }
}
