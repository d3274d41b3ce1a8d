using System.Threading;
using System.Threading.Tasks;

namespace GalviVo.Core.Ide
{
    /// <summary>The tools an IDE offers the agent, called by name with JSON arguments.</summary>
    public interface IToolCatalog
    {
        /// <summary>Runs one tool; an unknown name or bad arguments come back as an error result.</summary>
        Task<ToolResult> CallAsync(string toolName, string argumentsJson, CancellationToken cancellationToken);
    }
}
