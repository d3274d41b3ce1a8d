/*
 * Implements four chat tools over the Roslyn workspace: finding references, looking up
 * definitions, finding implementations or overrides, and renaming a symbol. Each tool entry point
 * first checks that the workspace exists and parses the JSON arguments. It then resolves the query
 * against one Workspace.CurrentSolution snapshot through ResolveSymbolsAsync and serializes an
 * anonymous payload into a ToolResult, where true marks an error. The find tools only read that
 * snapshot. Rename builds a new Solution with Renamer and counts its text edits, then switches to
 * the UI thread to apply it to the workspace and save the touched open documents through the DTE.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalviVo.Core.Ide;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Rename;
using Microsoft.VisualStudio.Shell;

namespace GalviVo.Ide
{
    /// <summary>
    /// The set of tools the in-IDE bridge offers to a browser chat, and the dispatch that runs them.
    /// </summary>
    public sealed partial class VsToolCatalog : IToolCatalog
    {
        #region find_references / find_symbol / find_implementations — the semantic-code-search tools. All three
        // share one code path (resolving a name against the solution's loaded compilations, then optionally
        // listing references / overrides / implementations for each resolved match) and one output shape.

        private async Task<ToolResult> FindReferencesAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            // Workspace can be null. Each tool checks it first and returns an error result rather
            // than throwing, so the chat gets a readable reason.
            if (Workspace == null)
            {
                return new ToolResult(true, Json.Object(("error", "the C#/VB code analysis workspace is not available")));
            }

            string query;
            // ReadSymbolArgument throws JsonException on malformed input, and that becomes an
            // error result. A blank query is rejected separately just below.
            try { query = ReadSymbolArgument(argumentsJson); }
            catch (JsonException) { return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON"))); }
            if (string.IsNullOrWhiteSpace(query))
            {
                return new ToolResult(true, Json.Object(("error", "the 'symbol' argument is required")));
            }

            // Roslyn solutions are immutable snapshots, so resolving and searching against this
            // one value keeps all results consistent even if the user edits meanwhile.
            var solution = Workspace.CurrentSolution;
            // sourceOnly: true limits candidates to symbols declared in the solution's own source,
            // unlike find_symbol and find_implementations below.
            var symbols = await ResolveSymbolsAsync(solution, query, sourceOnly: true, cancellationToken).ConfigureAwait(false);
            var matches = new List<object>();
            // Only the first MaxSymbolsReported candidates get the reference search, which is the
            // costly step; candidateCount below still reports the full number found.
            foreach (var symbol in symbols.Take(MaxSymbolsReported))
            {
                // Checked once per candidate, so a cancelled request stops between reference
                // searches instead of after all of them.
                cancellationToken.ThrowIfCancellationRequested();
                var references = await CollectReferencesAsync(solution, symbol, cancellationToken).ConfigureAwait(false);
                // For a symbol with several declarations, such as a partial type, only the first
                // in-source location is reported. With no source location the match reports null.
                var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
                matches.Add(new
                {
                    name = symbol.ToDisplayString(SignatureFormat),
                    kind = symbol.Kind.ToString(),
                    location = location == null ? null : LocationJson(location.GetLineSpan()),
                    referenceCount = references.Count,
                    referencesTruncated = references.Count >= 200,
                    references,
                });
            }

            // The raw query is echoed back. candidatesTruncated compares the full count with the
            // cap, so a caller knows to narrow the name.
            var payload = new
            {
                symbol = query,
                candidateCount = symbols.Count,
                candidatesTruncated = symbols.Count > MaxSymbolsReported,
                matches,
                note = WorkspaceScopeNote(),
            };
            // Success is signalled by passing false as the error flag, with the serialized payload
            // as content.
            return new ToolResult(false, JsonSerializer.Serialize(payload, JsonOptions));
        }

        private async Task<ToolResult> FindSymbolAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            if (Workspace == null)
            {
                return new ToolResult(true, Json.Object(("error", "the C#/VB code analysis workspace is not available")));
            }

            string query;
            try { query = ReadSymbolArgument(argumentsJson); }
            catch (JsonException) { return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON"))); }
            if (string.IsNullOrWhiteSpace(query))
            {
                return new ToolResult(true, Json.Object(("error", "the 'symbol' argument is required")));
            }

            var solution = Workspace.CurrentSolution;
            // A definition lookup includes symbols that live in referenced assemblies too, not just source
            // the solution declares itself.
            var symbols = await ResolveSymbolsAsync(solution, query, sourceOnly: false, cancellationToken).ConfigureAwait(false);
            var matches = new List<object>();
            // find_symbol uses a fixed cap of 25. For example, 30 candidates produce 25 matches,
            // candidateCount 30 and candidatesTruncated true.
            foreach (var symbol in symbols.Take(25))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // No solution-wide search happens per match here. BuildSymbolMatch reads only the
                // symbol itself and its doc comment, so it runs synchronously.
                matches.Add(BuildSymbolMatch(symbol, cancellationToken));
            }

            var payload = new
            {
                symbol = query,
                candidateCount = symbols.Count,
                candidatesTruncated = symbols.Count > 25,
                matches,
                note = WorkspaceScopeNote(),
            };
            return new ToolResult(false, JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>
        /// Builds the output shape shared by find_symbol matches and by each entry in
        /// find_implementations' implementation lists. baseType and interfaces stay null for
        /// anything that is not a named type.
        /// </summary>
        private static object BuildSymbolMatch(ISymbol symbol, CancellationToken cancellationToken)
        {
            var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
            string? baseType = null;
            string[]? interfaces = null;
            if (symbol is INamedTypeSymbol type)
            {
                // The implicit bases object, ValueType and Enum are skipped so that only an
                // explicit base is reported. A struct or enum reports no baseType, while `class
                // Foo : Bar` reports Bar.
                if (type.BaseType is INamedTypeSymbol bt &&
                    bt.SpecialType != SpecialType.System_Object &&
                    bt.SpecialType != SpecialType.System_ValueType &&
                    bt.SpecialType != SpecialType.System_Enum)
                {
                    baseType = bt.ToDisplayString(TypeRefFormat);
                }
                // Interfaces holds only the interfaces the type declares directly, not inherited
                // ones. An empty set is left as null rather than an empty array.
                if (type.Interfaces.Length > 0)
                {
                    interfaces = type.Interfaces.Select(i => i.ToDisplayString(TypeRefFormat)).ToArray();
                }
            }

            return new
            {
                name = symbol.ToDisplayString(DefinitionFormat),
                kind = symbol.Kind.ToString(),
                containingNamespace = symbol.ContainingNamespace is { IsGlobalNamespace: false } ns ? ns.ToDisplayString() : null,
                containingType = symbol.ContainingType?.ToDisplayString(TypeRefFormat),
                sourceAvailable = location != null,
                location = location == null ? null : LocationJson(location.GetLineSpan()),
                assembly = symbol.ContainingAssembly?.Identity.Name,
                documentation = DocSummary(symbol, cancellationToken),
                baseType,
                interfaces,
            };
        }

        /// <summary>
        /// Compiler-rendered XML doc comment text for <paramref name="symbol"/>, flattened to a readable
        /// one-liner (the <c>&lt;summary&gt;</c> element's inner text, with <c>&lt;see cref="X"/&gt;</c> references stripped to
        /// just the short symbol name they pointed at rather than the fully-qualified doc-comment id). This
        /// is compiler-reflected documentation rather than source text, so it works for symbols that live in
        /// a referenced assembly too.
        /// </summary>
        /// <remarks>
        /// Capped at 500 characters, one line, no markup. Returns null on any failure — "no doc content" is
        /// always a valid answer, and this must never throw (a broken doc comment is not worth sinking the
        /// whole find_symbol call over).
        /// </remarks>
        private static string? DocSummary(ISymbol symbol, CancellationToken cancellationToken)
        {
            try
            {
                // expandIncludes: false leaves `<include>` elements unresolved, so documentation
                // kept in external include files produces no summary text here.
                var xml = symbol.GetDocumentationCommentXml(expandIncludes: false, cancellationToken: cancellationToken);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return null;
                }
                // Only the first summary element is used. XDocument.Parse throws on malformed XML,
                // and the catch below turns that into null.
                var summary = XDocument.Parse(xml).Descendants("summary").FirstOrDefault();
                if (summary == null)
                {
                    return null;
                }
                // DocNodeText walks nested markup recursively, so text inside elements such as
                // `<c>` or `<para>` is kept and only the tags are dropped.
                var text = string.Concat(summary.Nodes().Select(DocNodeText));
                // Collapses every whitespace run, including newlines and doc-comment indentation,
                // into one space. For example, "Gets\n    the value." becomes "Gets the value.".
                text = Regex.Replace(text, @"\s+", " ").Trim();
                if (text.Length == 0)
                {
                    return null;
                }
                // A plain cut at MaxDocLength characters with no ellipsis, so the last word may be
                // split.
                return text.Length > MaxDocLength ? text.Substring(0, MaxDocLength) : text;
            }
            catch
            {
                // The bare catch also absorbs an OperationCanceledException raised through the
                // token, so cancellation inside this method yields null rather than propagating.
                return null;
            }
        }

        /// <summary>
        /// Flattens one doc XML node to text. Text nodes pass through verbatim, cref elements
        /// become a short name, and paramref or typeparamref become their name attribute. Other
        /// elements recurse into their children, and any other node kind, such as an XML comment,
        /// contributes nothing.
        /// </summary>
        private static string DocNodeText(XNode node)
        {
            if (node is XText text)
            {
                return text.Value;
            }
            if (node is XElement element)
            {
                var cref = element.Attribute("cref");
                if (cref != null)
                {
                    // A cref holds a doc-comment id (`T:`, `M:` etc.), not a readable name; the short tail
                    // is what a reader actually wants.
                    return StripCrefPrefix(cref.Value);
                }
                // `<paramref name="x"/>` has no child nodes, so without this branch it would add
                // nothing to the sentence. Here it becomes "x".
                if (element.Name.LocalName == "paramref" || element.Name.LocalName == "typeparamref")
                {
                    var name = element.Attribute("name");
                    if (name != null)
                    {
                        return name.Value;
                    }
                }
                return string.Concat(element.Nodes().Select(DocNodeText));
            }
            return string.Empty;
        }

        /// <summary>
        /// Example: "M:System.String.Format(System.String,System.Object)" drops the prefix, then
        /// the parameter list, then everything up to the last dot, giving "Format". "T:Foo" gives
        /// "Foo". Generic arity suffixes stay, so "T:System.Collections.Generic.List`1" gives
        /// "List`1".
        /// </summary>
        private static string StripCrefPrefix(string cref)
        {
            var colon = cref.IndexOf(':');
            var tail = colon >= 0 ? cref.Substring(colon + 1) : cref;
            var paren = tail.IndexOf('(');
            if (paren >= 0)
            {
                tail = tail.Substring(0, paren);
            }
            var lastDot = tail.LastIndexOf('.');
            // A dot as the last character would leave an empty name, so in that case the whole
            // tail is returned.
            return lastDot >= 0 && lastDot < tail.Length - 1 ? tail.Substring(lastDot + 1) : tail;
        }

        private async Task<ToolResult> FindImplementationsAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            if (Workspace == null)
            {
                return new ToolResult(true, Json.Object(("error", "the C#/VB code analysis workspace is not available")));
            }

            string query;
            try { query = ReadSymbolArgument(argumentsJson); }
            catch (JsonException) { return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON"))); }
            if (string.IsNullOrWhiteSpace(query))
            {
                return new ToolResult(true, Json.Object(("error", "the 'symbol' argument is required")));
            }

            var solution = Workspace.CurrentSolution;
            // Unlike find_references, the lookup also takes symbols from referenced assemblies, so a library
            // interface or base class can be asked about; sourceAvailable tells whether a match has source.
            var symbols = await ResolveSymbolsAsync(solution, query, sourceOnly: false, cancellationToken).ConfigureAwait(false);
            var matches = new List<object>();
            // Each of the first MaxSymbolsReported candidates gets its own hierarchy search, and
            // the relation explains which kind of result the list holds.
            foreach (var symbol in symbols.Take(MaxSymbolsReported))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For a symbol with nothing to implement, relation is "none" and the list is
                // empty, but the candidate still appears as a match.
                var (relation, implementations) = await CollectImplementationsAsync(solution, symbol, cancellationToken).ConfigureAwait(false);
                var location = symbol.Locations.FirstOrDefault(l => l.IsInSource);
                matches.Add(new
                {
                    name = symbol.ToDisplayString(SignatureFormat),
                    kind = symbol.Kind.ToString(),
                    relation,
                    sourceAvailable = location != null,
                    location = location == null ? null : LocationJson(location.GetLineSpan()),
                    assembly = symbol.ContainingAssembly?.Identity.Name,
                    implementationCount = implementations.Count,
                    implementationsTruncated = implementations.Count >= 200,
                    implementations,
                });
            }

            var payload = new
            {
                symbol = query,
                candidateCount = symbols.Count,
                candidatesTruncated = symbols.Count > MaxSymbolsReported,
                matches,
                note = WorkspaceScopeNote(),
            };
            return new ToolResult(false, JsonSerializer.Serialize(payload, JsonOptions));
        }

        private static async Task<(string Relation, List<object> Implementations)> CollectImplementationsAsync(
            Solution solution, ISymbol symbol, CancellationToken cancellationToken)
        {
            // Searching from the definition means a constructed form such as List<int> is looked
            // up as List<T>, the symbol the hierarchy finders relate to.
            var definition = symbol.OriginalDefinition ?? symbol;   // the unsubstituted definition of a constructed generic symbol
            var relation = RelationFor(definition);
            // RelationFor and RunHierarchyFinderAsync branch on the same conditions. Returning
            // early here guarantees the finder is reached only for interfaces, classes, interface
            // members and virtual, abstract or overriding members.
            if (relation == "none")
            {
                // Fields, locals, namespaces, non-virtual members etc. have nothing to implement —
                // surface an empty implementations list (still a *match* for the name, just with nothing
                // to implement) rather than throwing, so callers still see the symbol they asked about.
                return (relation, new List<object>());
            }

            IEnumerable<ISymbol> found;
            try
            {
                // The exception filter lets cancellation propagate as usual. Any other finder
                // failure is reported as an empty list so that the other candidates still return
                // their results.
                found = await RunHierarchyFinderAsync(solution, definition, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return (relation, new List<object>());
            }

            var implementations = new List<object>();
            // Entries are deduplicated by SymbolKey with ordinal comparison, so the first
            // occurrence of a symbol is kept and later repeats are skipped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var impl in found)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null entries from the finder are skipped before the key is computed.
                if (impl == null || !seen.Add(SymbolKey(impl)))
                {
                    continue;
                }
                implementations.Add(BuildSymbolMatch(impl, cancellationToken));
                // Stops at 200 entries, which is the threshold the caller reports as
                // implementationsTruncated.
                if (implementations.Count >= 200)
                {
                    break;
                }
            }
            return (relation, implementations);
        }

        /// <summary>
        /// How a symbol is "implemented" elsewhere in the codebase: an interface gets its *implementing
        /// types*, a class gets its *derived classes*, a method, property or event declared in an
        /// interface gets its *implementations*, and a virtual, abstract or overriding member gets its
        /// *overriders*. Anything else (a field, local, namespace, etc.) has no implementations to find.
        /// </summary>
        private static string RelationFor(ISymbol symbol)
        {
            if (symbol is INamedTypeSymbol type)
            {
                if (type.TypeKind == TypeKind.Interface)
                {
                    return "implementation";
                }
                if (type.TypeKind == TypeKind.Class)
                {
                    return "derived";
                }
                // Structs, enums, delegates and other non-class, non-interface types fall here.
                return "none";
            }

            if (symbol.Kind == SymbolKind.Method ||
                symbol.Kind == SymbolKind.Property ||
                symbol.Kind == SymbolKind.Event)
            {
                // Checked before the virtual test because abstract interface members also report
                // IsAbstract. In the opposite order an interface method would be labelled
                // "override".
                if (symbol.ContainingType is { TypeKind: TypeKind.Interface })
                {
                    return "implementation";
                }
                if (symbol.IsVirtual || symbol.IsAbstract || symbol.IsOverride)
                {
                    return "override";
                }
            }
            return "none";
        }

        /// <summary>
        /// Maps the same cases as RelationFor to the matching SymbolFinder call. For types,
        /// transitive: true includes indirect implementers and derived classes, not just direct
        /// ones.
        /// </summary>
        private static async Task<IEnumerable<ISymbol>> RunHierarchyFinderAsync(Solution solution, ISymbol target, CancellationToken cancellationToken)
        {
            if (target is INamedTypeSymbol type)
            {
                if (type.TypeKind == TypeKind.Interface)
                {
                    return await SymbolFinder.FindImplementationsAsync(type, solution, transitive: true, projects: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                if (type.TypeKind == TypeKind.Class)
                {
                    return await SymbolFinder.FindDerivedClassesAsync(type, solution, transitive: true, projects: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                return Array.Empty<ISymbol>();
            }
            if (target.ContainingType is { TypeKind: TypeKind.Interface })
            {
                return await SymbolFinder.FindImplementationsAsync(target, solution, projects: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // Everything else falls through to FindOverridesAsync. Given the early "none" return
            // in the caller, only virtual, abstract or overriding members get here.
            return await SymbolFinder.FindOverridesAsync(target, solution, projects: null, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        #endregion

        #region rename_symbol — a repo-wide Roslyn rename, applied back into the open VS solution and saved (chat-driven)

        private async Task<ToolResult> RenameSymbolAsync(string argumentsJson, CancellationToken cancellationToken)
        {
            if (Workspace == null)
            {
                return new ToolResult(true, Json.Object(("error", "the C#/VB code analysis workspace is not available")));
            }

            string query;
            string newName;
            // ReadRenameArguments parses both values in one step, so one JsonException check
            // covers both arguments.
            try { (query, newName) = ReadRenameArguments(argumentsJson); }
            catch (JsonException) { return new ToolResult(true, Json.Object(("error", "arguments were not valid JSON"))); }
            if (string.IsNullOrWhiteSpace(query))
            {
                return new ToolResult(true, Json.Object(("error", "the 'symbol' argument is required")));
            }
            if (string.IsNullOrWhiteSpace(newName))
            {
                return new ToolResult(true, Json.Object(("error", "the 'newName' argument is required")));
            }
            // The new name is validated before any symbol resolution, so an invalid name fails
            // without searching the solution.
            if (!IsValidIdentifier(newName))
            {
                return new ToolResult(true, Json.Object(("error", "'" + newName + "' is not a valid identifier")));
            }

            var solution = Workspace.CurrentSolution;
            // sourceOnly: true, because only symbols declared in the solution's own source can be
            // renamed.
            var symbols = await ResolveSymbolsAsync(solution, query, sourceOnly: true, cancellationToken).ConfigureAwait(false);
            if (symbols.Count == 0)
            {
                // When WorkspaceScopeNote has a note, that note becomes the reason given;
                // otherwise a generic not-found message is used.
                var note = WorkspaceScopeNote();
                return new ToolResult(true, Json.Object(("error",
                    note != null ? "cannot rename '" + query + "': " + note : "no source symbol named '" + query + "' was found (a symbol from a referenced assembly cannot be renamed)")));
            }
            // A rename must target exactly one symbol. Ambiguous queries return up to 25
            // candidates with locations so the caller can qualify the name.
            if (symbols.Count > 1)
            {
                var payload = new
                {
                    error = $"'{query}' is ambiguous ({symbols.Count} matches); re-issue with a dotted-qualified name so exactly one matches.",
                    candidates = symbols.Take(25).Select(s =>
                    {
                        var location = s.Locations.FirstOrDefault(l => l.IsInSource);
                        return new
                        {
                            name = s.ToDisplayString(SignatureFormat),
                            kind = s.Kind.ToString(),
                            location = location != null ? LocationJson(location.GetLineSpan()) : null,
                        };
                    }),
                };
                return new ToolResult(true, JsonSerializer.Serialize(payload, JsonOptions));
            }

            var symbol = symbols[0];
            // The comparison is ordinal, so a rename that changes only letter case, such as Foo to
            // foo, still goes ahead.
            if (string.Equals(symbol.Name, newName, StringComparison.Ordinal))
            {
                return new ToolResult(true, Json.Object(("error", "the symbol is already named '" + newName + "'")));
            }

            Solution renamed;
            try
            {
                // Renamer returns a new immutable Solution with all references updated. Nothing in
                // the IDE or on disk changes until TryApplyChanges runs.
                renamed = await Renamer.RenameSymbolAsync(solution, symbol, default(SymbolRenameOptions), newName, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                return new ToolResult(true, Json.Object(("error", "rename failed: " + e.Message)));
            }

            // The edit summary is computed from the two snapshots before anything is applied,
            // while still off the UI thread.
            var (fileCount, editCount, files) = await SummarizeSolutionChangesAsync(solution, renamed, cancellationToken).ConfigureAwait(false);

            // TryApplyChanges and the DTE calls in SaveChangedDocuments need the UI thread. The
            // code after this await runs there.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            bool applied;
            try
            {
                // Applying fails when the workspace has moved on since the snapshot the rename was
                // computed from. That case is the false result handled below.
                applied = Workspace.TryApplyChanges(renamed);
            }
            catch (Exception e)
            {
                return new ToolResult(true, Json.Object(("error", "could not apply the rename: " + e.Message)));
            }
            if (!applied)
            {
                return new ToolResult(true, Json.Object(("error", "could not apply the rename — the solution changed underneath it; re-read and try again")));
            }

            // Runs only after a successful apply, using the same snapshot pair so the saved files
            // match the summary.
            SaveChangedDocuments(solution, renamed);

            // Read from the resolved symbol rather than the query, so a qualified query like
            // "Ns.Foo" still reports "Foo".
            var oldName = symbol.Name;
            var shaped = new
            {
                summary = $"Renamed '{oldName}' to '{newName}' in {fileCount} file{(fileCount == 1 ? "" : "s")} " +
                    $"({editCount} edit{(editCount == 1 ? "" : "s")}). Applied and saved in Visual Studio — undo with Ctrl+Z.",
                renamed = true,
                oldName,
                newName,
                symbol = symbol.ToDisplayString(SignatureFormat),
                fileCount,
                editCount,
                filesTruncated = files.Count >= 200,
                files,
            };
            return new ToolResult(false, JsonSerializer.Serialize(shaped, JsonOptions));
        }

        /// <summary>
        /// True when <paramref name="newSolution"/> adds or removes a project or a document relative to
        /// <paramref name="oldSolution"/>; a rename is expected to change document text only.
        /// </summary>
        private static bool HasStructuralChanges(Solution oldSolution, Solution newSolution)
        {
            var changes = newSolution.GetChanges(oldSolution);
            if (changes.GetAddedProjects().Any() || changes.GetRemovedProjects().Any())
            {
                return true;
            }
            // Returns at the first project that adds or removes a document. Changed text alone in
            // every project gives false.
            foreach (var projectChanges in changes.GetProjectChanges())
            {
                if (projectChanges.GetAddedDocuments().Any() || projectChanges.GetRemovedDocuments().Any())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tallies text changes per changed document. For example, three documents with 2, 1 and 4
        /// changes give (3, 7) and three file entries.
        /// </summary>
        private static async Task<(int FileCount, int EditCount, List<object> Files)> SummarizeSolutionChangesAsync(
            Solution oldSolution, Solution newSolution, CancellationToken cancellationToken)
        {
            var files = new List<object>();
            int totalEdits = 0;
            int changedFiles = 0;
            foreach (var projectChanges in newSolution.GetChanges(oldSolution).GetProjectChanges())
            {
                foreach (var changedDocumentId in projectChanges.GetChangedDocuments())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var oldDoc = oldSolution.GetDocument(changedDocumentId);
                    var newDoc = newSolution.GetDocument(changedDocumentId);
                    // A document missing from either snapshot is skipped and counted in neither
                    // total.
                    if (oldDoc == null || newDoc == null)
                    {
                        continue;
                    }
                    // Diffs the two versions of the document; each returned TextChange counts as
                    // one edit.
                    var changes = await newDoc.GetTextChangesAsync(oldDoc, cancellationToken).ConfigureAwait(false);
                    var editCount = changes.Count();
                    totalEdits += editCount;
                    changedFiles++;
                    // Counting continues past 200 files, so the totals stay exact while the list
                    // stops growing.
                    if (files.Count < 200)
                    {
                        files.Add(new { filePath = newDoc.FilePath, editCount });
                    }
                }
            }
            return (changedFiles, totalEdits, files);
        }

        /// <summary>
        /// Saves every open document an applied rename touched, so the rename also reaches the files on
        /// disk instead of living only in the in-memory solution. A document with no unsaved edits
        /// (<c>Saved</c> true) is left alone, and only the files the rename actually changed are
        /// considered. Best-effort per file — a save that fails here (locked, read-only) is skipped and the
        /// remaining files are still saved.
        /// </summary>
        private void SaveChangedDocuments(Solution oldSolution, Solution newSolution)
        {
            // Throws when called off the UI thread, so it depends on the earlier switch to the
            // main thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SaveChangedDocuments));

            // Compared case-insensitively, so Windows paths that differ only in case still match
            // the DTE's FullName.
            var changedFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var projectChanges in newSolution.GetChanges(oldSolution).GetProjectChanges())
            {
                foreach (var changedDocumentId in projectChanges.GetChangedDocuments())
                {
                    var filePath = newSolution.GetDocument(changedDocumentId)?.FilePath;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        changedFilePaths.Add(filePath);
                    }
                }
            }
            if (changedFilePaths.Count == 0)
            {
                return;
            }

            // Only documents in the DTE's Documents collection are visited. Each one is saved only
            // if it has unsaved edits, a non-empty path and a path the rename changed.
            foreach (EnvDTE.Document document in _dte.Documents)
            {
                try
                {
                    if (!document.Saved && !string.IsNullOrEmpty(document.FullName) && changedFilePaths.Contains(document.FullName))
                    {
                        document.Save();
                    }
                }
                catch
                {
                    // One file's save failing (locked, read-only, disk issue) shouldn't sink the rest, and
                    // the rename has already been applied to the in-memory workspace regardless.
                }
            }
        }
        #endregion
    }
}
