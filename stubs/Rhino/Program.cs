// Stand-in for the Rhino program (the host's part only): creates the document and the Eto application,
// loads the Seltalin plug-in and the SeltalinGH Grasshopper plug-in, then runs typed commands on the UI
// thread until Exit or the end of input.
using System.Reflection;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino;
using Rhino.PlugIns;

var application = new Application();
application.Invoke(() => RhinoDoc.Create(null));
application.Invoke(() =>
{
    var plugIn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Seltalin.dll"));
    var result = PlugIn.LoadPlugInAssembly(plugIn, out var error);
    Console.WriteLine(result == LoadReturnCode.Success
        ? "Plug-in Seltalin loaded."
        : $"Plug-in Seltalin failed to load ({result}): {error}");
});
application.Invoke(() =>
{
    var gha = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SeltalinGH.dll"));
    var info = Instances.ComponentServer.LoadAssembly(gha);
    Console.WriteLine($"Grasshopper plug-in {info.Name} {info.AssemblyVersion} loaded.");
});

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
    try { application.Invoke(() => Run(line)); }
    catch (Exception exception) { Console.WriteLine($"{line}: {exception.Message}"); }
}

application.Invoke(PlugIn.ShutdownPlugIns);
application.Quit();
return 0;

static void Run(string line)
{
    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    switch (words[0].ToLowerInvariant())
    {
        case "grasshopper":
            Instances.ShowEditor();
            Console.WriteLine("Grasshopper: the canvas is open.");
            return;
        case "ghsolve" when words.Length > 1:
            Solve(words[1], words.Skip(2).ToArray());
            return;
        case "ghopen" when words.Length > 1:
            if (Find(words[1]) is { } opened)
                opened.Attributes.RespondToMouseDoubleClick(Instances.ActiveCanvas, new GH_CanvasMouseEvent());
            return;
        case "ghremove" when words.Length > 1:
            if (Find(words[1]) is { } removed)
                Instances.ActiveCanvas.Document.RemoveObject(removed, true);
            return;
        default:
            RhinoApp.RunScript(line, true);
            return;
    }
}

static GH_Component Find(string name)
{
    if (Instances.ActiveCanvas == null)
    {
        Console.WriteLine("Grasshopper is not open. Type Grasshopper first.");
        return null;
    }
    var component = Instances.ActiveCanvas.Document.Objects.OfType<GH_Component>()
        .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    if (component == null) Console.WriteLine($"Grasshopper: no {name} component on the canvas.");
    return component;
}

static void Solve(string name, string[] values)
{
    var canvas = Instances.ActiveCanvas;
    if (canvas == null)
    {
        Console.WriteLine("Grasshopper is not open. Type Grasshopper first.");
        return;
    }
    var component = canvas.Document.Objects.OfType<GH_Component>()
        .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    if (component == null)
    {
        component = Instances.ComponentServer.EmitObject(name);
        if (component == null)
        {
            Console.WriteLine($"Grasshopper: no component named {name} is loaded.");
            return;
        }
        canvas.Document.AddObject(component, true);
    }
    if (component.Params.Input.FirstOrDefault() is IGH_PersistentParam input)
        input.SetPersistentData(values);
    component.ComputeData();
    foreach (var output in component.Params.Output)
        foreach (var item in output.VolatileData.AllData(true))
            Console.WriteLine($"{component.Name}.{output.Name}: {item}");
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (var message in component.RuntimeMessages(level))
            Console.WriteLine($"{component.Name} {level}: {message}");
    if (!string.IsNullOrEmpty(component.Message)) Console.WriteLine($"{component.Name} Message: {component.Message}");
}
