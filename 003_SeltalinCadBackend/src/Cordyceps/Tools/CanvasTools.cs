using System;
using Cordyceps.Core;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Tools;

/// <summary>
/// The gh_canvas tool: views the active Grasshopper canvas.
/// </summary>
[McpServerToolType]
public sealed class CanvasTools
{
    private readonly GrasshopperContext _context;

    public CanvasTools(GrasshopperContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    [McpServerTool]
    public object GhCanvas(string action, double? zoom = null, double? centerX = null, double? centerY = null)
    {
        if (!string.Equals(action, "view", StringComparison.OrdinalIgnoreCase))
        {
            return Failure($"Unsupported gh_canvas action: {action}. Supported actions: view");
        }

        var canvas = _context.Canvas;
        if (canvas is null)
        {
            return Failure("No active Grasshopper canvas");
        }

        var midpoint = canvas.Viewport.MidPoint;
        if (zoom.HasValue) canvas.Viewport.Zoom = (float)Math.Clamp(zoom.Value, 0.1, 5.0);
        if (centerX.HasValue) midpoint.X = (float)centerX.Value;
        if (centerY.HasValue) midpoint.Y = (float)centerY.Value;
        if (zoom.HasValue || centerX.HasValue || centerY.HasValue)
        {
            canvas.Viewport.MidPoint = midpoint;
            canvas.Refresh();
        }

        return new JObject
        {
            ["success"] = true,
            ["centerX"] = canvas.Viewport.MidPoint.X,
            ["centerY"] = canvas.Viewport.MidPoint.Y,
            ["zoom"] = canvas.Viewport.Zoom,
        };
    }

    private static JObject Failure(string error) => new() { ["success"] = false, ["error"] = error };
}
