using Grasshopper;
using Grasshopper.GUI.Canvas;

namespace Cordyceps.Core;

/// <summary>
/// What Cordyceps tools use of the running Grasshopper editor.
/// </summary>
public sealed class GrasshopperContext
{
    /// <summary>
    /// The active Grasshopper canvas, or null while Grasshopper is not open.
    /// </summary>
    public GH_Canvas Canvas => Instances.ActiveCanvas;
}
