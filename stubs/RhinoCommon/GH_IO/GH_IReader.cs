// Stand-in for GH_IO.Serialization (Grasshopper's file format): a reader that carries the saved input
// parameters of a component, which GH_Component.Read restores.
using Grasshopper.Kernel;

namespace GH_IO.Serialization
{
    public interface GH_IReader
    {
        IList<IGH_Param> InputParams { get; }
    }

    public class GH_LooseChunk : GH_IReader
    {
        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        /// <summary>Stand-in: the saved input parameters, in their saved order.</summary>
        public IList<IGH_Param> InputParams { get; } = new List<IGH_Param>();
    }
}
