using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace SeltalinGH
{
    /// <summary>
    /// Opens the Seltalin panel window when the component is double-clicked.
    /// </summary>
    public class SeltalinGHAttributes : GH_ComponentAttributes
    {
        private readonly SeltalinGHComponent _component;

        public SeltalinGHAttributes(SeltalinGHComponent owner) : base(owner)
        {
            _component = owner;
        }

        /// <summary>
        /// Always reports Handled, so the canvas runs no other double-click action. OpenPanel
        /// decides whether anything opens.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            _component.OpenPanel();
            return GH_ObjectResponse.Handled;
        }
    }
}
