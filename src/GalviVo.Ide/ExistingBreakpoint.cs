using System.Collections.Generic;

namespace GalviVo.Ide
{
    /// <summary>A breakpoint already set where set_breakpoint was asked to place one.</summary>
    internal sealed class ExistingBreakpoint
    {
        public EnvDTE.Breakpoint Breakpoint { get; set; }

        /// <summary>Set by the agent (in any conversation), so it may be replaced.</summary>
        public bool Mine { get; set; }

        public string Condition { get; set; }

        public int HitCount { get; set; }

        /// <summary>Deletes it, so a new one can take its place.</summary>
        public void Remove() => Breakpoint.Delete();

        /// <summary>Why the spot is taken, for the conflict row.</summary>
        public string Describe()
        {
            var details = new List<string>();
            if (Condition != null) details.Add("condition '" + Condition + "'");
            if (HitCount > 0) details.Add("stops on hit " + HitCount);
            return "the user already has a breakpoint on this line" + (details.Count > 0 ? " (" + string.Join(", ", details) + ")" : string.Empty)
                + "; it was left as it is.";
        }
    }
}
