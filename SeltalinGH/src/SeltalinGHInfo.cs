/*
 * Supplies the Grasshopper assembly metadata: display name, icon, description, a fixed id and a
 * version read at run time.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace SeltalinGH
{
    public class SeltalinGHInfo : GH_AssemblyInfo
    {
        public override string Name => "Seltalin";

        public override Bitmap Icon => PluginIcons.Component;

        public override string Description => "Seltalin MCP tools and optional chat for Rhino and Grasshopper";

        public override Guid Id => new Guid("A7C3E1D4-5B29-4F8A-B6D0-9E2F1C8A3D57");

        public override string AuthorName => "Seltalin";

        public override string AuthorContact => "";

        /// <summary>
        /// Read from the loaded assembly, so it follows the built version instead of a fixed
        /// string.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
