// Stand-in for RhinoCommon's Rhino.UI panels and RhinoEtoApp: each registered panel is created once,
// through its (uint documentSerialNumber) constructor, when it is first opened; nothing is drawn.
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, object> Created = new Dictionary<Guid, object>();
        private static readonly HashSet<Guid> Visible = new HashSet<Guid>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            // This stub ignores the plug-in, caption and icon, which Rhino shows on the panel's
            // tab.
            lock (Registered) Registered[panelType.GUID] = panelType;
        }

        public static bool IsPanelVisible(Guid panelId)
        {
            lock (Registered) return Visible.Contains(panelId);
        }

        /// <summary>
        /// This stub ignores makeSelectedPanel and draws nothing, whereas Rhino shows the panel and
        /// can bring its tab to the front.
        /// </summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            var serialNumber = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            object panel;
            lock (Registered)
            {
                if (Visible.Contains(panelId) || !Registered.TryGetValue(panelId, out var type)) return;
                if (!Created.TryGetValue(panelId, out panel))
                {
                    panel = Activator.CreateInstance(type, new object[] { serialNumber });
                    Created[panelId] = panel;
                }
                Visible.Add(panelId);
            }
            (panel as IPanel)?.PanelShown(serialNumber, ShowPanelReason.Show);
        }

        public static void ClosePanel(Guid panelId)
        {
            object panel;
            lock (Registered)
            {
                if (!Visible.Remove(panelId)) return;
                panel = Created[panelId];
            }
            (panel as IPanel)?.PanelClosing(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, false);
        }

        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class
        {
            lock (Registered) return Created.Values.OfType<T>().FirstOrDefault();
        }
    }

    public static class RhinoEtoApp
    {
        private static readonly Lazy<Eto.Forms.Window> MainWindow = new Lazy<Eto.Forms.Window>(() => new Eto.Forms.Form
        {
            Title = "Rhino",
            ClientSize = new Eto.Drawing.Size(1600, 900)
        });

        /// <summary>The stand-in's main window: never shown, it only owns other windows.</summary>
        public static Eto.Forms.Window MainWindowForOwner => MainWindow.Value;
    }
}
