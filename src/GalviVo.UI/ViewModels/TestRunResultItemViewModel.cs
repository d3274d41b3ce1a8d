using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalviVo.UI.ViewModels;

/// <summary>The card of one run_tests result: the counts and the failures, each a link.</summary>
public sealed class TestRunResultItemViewModel : ChatItemViewModel
{
    public TestRunResultItemViewModel(bool succeeded, int total, int passed, int failed, int skipped, bool truncatedFailures, IReadOnlyList<TestFailureViewModel> failures)
    {
        Succeeded = succeeded;
        Total = total;
        Passed = passed;
        Failed = failed;
        Skipped = skipped;
        TruncatedFailures = truncatedFailures;
        Failures = failures;
    }

    public bool Succeeded { get; }
    public int Total { get; }
    public int Passed { get; }
    public int Failed { get; }
    public int Skipped { get; }

    /// <summary>Whether the payload lists only some of the failures.</summary>
    public bool TruncatedFailures { get; }

    public IReadOnlyList<TestFailureViewModel> Failures { get; }

    /// <summary>"2 failed", "all passed", "no tests ran" or "run failed", then the skipped count when there is one.</summary>
    public string Summary
    {
        get
        {
            string head = Failed > 0 ? $"{Failed} failed"
                : Total == 0 ? "no tests ran"
                : Succeeded ? "all passed"
                : "run failed";
            return Skipped > 0 ? $"{head}, {Skipped} skipped" : head;
        }
    }

    public override string CopyText =>
        string.Join("\n", new[] { $"{Total} tests  —  {Summary}" }.Concat(Failures.Select(f => f.Name + (string.IsNullOrEmpty(f.Message) ? "" : ": " + f.Message))));
}

/// <summary>One failed test; the link goes to where it failed, or to the test when that is unknown.</summary>
public sealed class TestFailureViewModel : FileTargetViewModel
{
    public TestFailureViewModel(string name, string message, string file, int line, string root, Func<string, int, Task> openFile, string testFile, int testLine)
        : base(string.IsNullOrWhiteSpace(file) ? testFile : file, string.IsNullOrWhiteSpace(file) ? testLine : line, root, openFile)
    {
        Name = name;
        Message = message;
    }

    public string Name { get; }
    public string Message { get; }
}
