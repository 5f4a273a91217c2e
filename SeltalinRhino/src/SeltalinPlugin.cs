/*
 * Starts the local CAD transport server when Rhino loads the plug-in and stops it at shutdown; a
 * failed start clears Instance and returns the controller's error text for Rhino's load dialog.
 * Panel registration and two icon forms, both read lazily from one embedded resource, are exposed
 * to the panel code.
 */
using System;
using System.Drawing;
using Eto.Forms;
using Seltalin.Cad.Host.Rhino;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace Seltalin
{
    public class SeltalinPlugin : PlugIn
    {
        public static SeltalinPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Instance is visible while StartServer runs and is cleared again if the start fails.
            Instance = this;
            if (!CadTransportServerController.StartServer())
            {
                Instance = null;
                // Generic text is used when the controller reports no error of its own.
                errorMessage = CadTransportServerController.LastStartupError ?? "Seltalin could not start its local CAD service.";
                return LoadReturnCode.ErrorShowDialog;
            }
            return LoadReturnCode.Success;
        }

        internal void RegisterPanel()
        {
            // Accessing PluginIcons.Panel here triggers the first icon load.
            Rhino.UI.Panels.RegisterPanel(this, typeof(SeltalinPanel), "Seltalin", PluginIcons.Panel);
        }

        protected override void OnShutdown()
        {
            CadTransportServerController.StopServer();
            base.OnShutdown();
        }
    }

    /// <summary>
    /// Loads the brand icon once.
    /// </summary>
    internal static class PluginIcons
    {
        /// <summary>
        /// Must match the manifest name of the embedded icon, or both loaders throw.
        /// </summary>
        internal const string ResourceName = "Seltalin.Resources.Seltalin.ico";

        /// <summary>
        /// Lazy defers reading the resource until first use and caches the result, so each icon is
        /// built once.
        /// </summary>
        private static readonly System.Lazy<Icon> PanelIcon = new(LoadPanelIcon);
        private static readonly System.Lazy<Eto.Drawing.Icon> WindowIcon = new(LoadWindowIcon);

        internal static Icon Panel => PanelIcon.Value;

        internal static Eto.Drawing.Icon Window => WindowIcon.Value;

        private static Icon LoadPanelIcon()
        {
            using var stream = typeof(PluginIcons).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing embedded icon resource {ResourceName}.");
            using var icon = new Icon(stream);
            // The clone outlives the original icon and stream, both disposed when the method
            // returns.
            return (Icon)icon.Clone();
        }

        private static Eto.Drawing.Icon LoadWindowIcon()
        {
            using var stream = typeof(PluginIcons).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing embedded icon resource {ResourceName}.");
            // The Eto icon is built while the stream is still open.
            return new Eto.Drawing.Icon(stream);
        }
    }
}
