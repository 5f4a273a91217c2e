using System;
using Cordyceps.Core;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Tools;

/// <summary>
/// The gh_canvas tool.
/// </summary>
[McpServerToolType]
public sealed class CanvasTools
{
    private readonly GrasshopperContext _context;

    public CanvasTools(GrasshopperContext context)
    {
        // The context is required even though the action shown does not read it.
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Canvas view requests are answered by the capability adapter from the
    /// active canvas; every other action is refused here.
    /// </summary>
    [McpServerTool]
    public object GhCanvas(string action, double? zoom = null, double? centerX = null, double? centerY = null)
    {
        return Failure($"Unsupported gh_canvas action: {action}. Supported actions: view");
    }

    /// <summary>
    /// The same "success": false plus "error" shape that CadService treats as an error.
    /// </summary>
    private static JObject Failure(string error) => new() { ["success"] = false, ["error"] = error };
}
