/*
 * Holds a Rhino document and a text builder as settable properties.
 */
using System.Text;

namespace RhinoMCPPlugin.Functions
{
    public class CSharpScriptGlobals
    {
        public Rhino.RhinoDoc doc { get; set; }
        public StringBuilder output { get; set; }
    }
}
