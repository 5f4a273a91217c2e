using System;

namespace SeltalinGH
{
    /// <summary>
    /// The floating window that hosts the Grasshopper panel.
    /// </summary>
    internal sealed class SeltalinGHWindow : Eto.Forms.Form
    {
        public SeltalinGHWindow()
        {
            Title = "Seltalin";
            ClientSize = new Eto.Drawing.Size(420, 640);
            Panel = new SeltalinGHPanel(Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0);
            Content = Panel;
            // Shut the panel down when the window closes so its work does not outlive the form.
            Closed += (sender, args) => Panel.Shutdown();
        }

        internal SeltalinGHPanel Panel { get; }
    }
}
