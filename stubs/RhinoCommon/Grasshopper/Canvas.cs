// Stand-in for Grasshopper's editor: Instances.ActiveCanvas (set when the host opens Grasshopper), its
// viewport, and the attributes that answer a double-click. Nothing is drawn.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; private set; }

        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

        /// <summary>Stand-in host entry point: opens the Grasshopper editor: a canvas showing a new document.</summary>
        public static GH_Canvas ShowEditor()
        {
            return ActiveCanvas ??= new GH_Canvas(new GH_Document());
        }

        /// <summary>Stand-in host entry point: closes the Grasshopper editor; no canvas is active afterwards.</summary>
        public static void CloseEditor() => ActiveCanvas = null;
    }
}

namespace Grasshopper.GUI
{
    /// <summary>A mouse event on the canvas; the stand-in carries no position.</summary>
    public class GH_CanvasMouseEvent : EventArgs { }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Handled }

    public class GH_Canvas
    {
        internal GH_Canvas(GH_Document document)
        {
            Document = document;
            Viewport = new GH_Viewport(1200, 800);
        }

        public GH_Document Document { get; }
        public GH_Viewport Viewport { get; }

        public void Refresh() { }
    }

    public class GH_Viewport
    {
        private readonly int _width;
        private readonly int _height;

        internal GH_Viewport(int width, int height)
        {
            _width = width;
            _height = height;
            MidPoint = new PointF(width / 2f, height / 2f);
        }

        public float Zoom { get; set; } = 1f;
        public PointF MidPoint { get; set; }

        /// <summary>The canvas area in view: the control's size at the current zoom, centred on MidPoint.</summary>
        public RectangleF VisibleRegion
        {
            get
            {
                var width = _width / Zoom;
                var height = _height / Zoom;
                return new RectangleF(MidPoint.X - width / 2, MidPoint.Y - height / 2, width, height);
            }
        }
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        void ExpireLayout();
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }

        public virtual void ExpireLayout() { }

        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component component) : base(component) { }
    }
}
