/*
 * Two Rhino commands, "Seltalin" and a hidden "Oxpecker", run the same static toggle. The toggle
 * first asks the standalone server to start, then closes, opens or registers the panel based on
 * whether it is visible and whether the server was already running. Registration runs on Rhino's
 * Idle event and retries up to three times, with static flags that keep one handler queued at a
 * time.
 */
using System;
using System.ComponentModel;

namespace Seltalin
{
    public sealed class SeltalinCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "Seltalin";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            return SeltalinPanelCommandRunner.Toggle();
        }
    }

    /// <summary>
    /// The attribute hides this class from editor completion, but "Oxpecker" still runs the same
    /// toggle as "Seltalin".
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class OxpeckerLegacyCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "Oxpecker";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            return SeltalinPanelCommandRunner.Toggle();
        }
    }

    internal static class SeltalinPanelCommandRunner
    {
        /// <summary>
        /// _panelRegistered lets later toggles open the panel without registering again,
        /// _panelOpenPending keeps at most one Idle handler subscribed, and _registrationAttempts
        /// counts failed tries in a row.
        /// </summary>
        private static bool _panelRegistered;
        private static bool _panelOpenPending;
        private static int _registrationAttempts;

        internal static Rhino.Commands.Result Toggle()
        {
            // This is read before the start call, so the branches below can tell a fresh start
            // from a server that was already up.
            var serverWasRunning = Cad.Host.Rhino.CadTransportServerController.IsServerRunning();
            if (!Cad.Host.Rhino.CadTransportServerController.StartStandaloneServer())
            {
                Rhino.RhinoApp.WriteLine("Seltalin: " + (Cad.Host.Rhino.CadTransportServerController.LastStartupError ?? "The MCP server could not start. Check the component's port and status."));
                return Rhino.Commands.Result.Failure;
            }

            var panelId = SeltalinPanel.PanelId;
            var visible = Rhino.UI.Panels.IsPanelVisible(panelId);
            // The panel closes only if the server was already running, so a call that starts the
            // server brings a visible panel forward instead of hiding it.
            if (visible && serverWasRunning)
            {
                Rhino.UI.Panels.ClosePanel(panelId);
            }
            else if (visible)
            {
                Rhino.UI.Panels.OpenPanel(panelId, true);
            }
            else if (_panelRegistered)
            {
                Rhino.UI.Panels.OpenPanel(panelId, true);
            }
            else
            {
                QueuePanelRegistrationAndOpen();
            }

            return Rhino.Commands.Result.Success;
        }

        private static void QueuePanelRegistrationAndOpen()
        {
            if (_panelOpenPending)
                return;

            _panelOpenPending = true;
            Rhino.RhinoApp.Idle += RegisterAndOpenPanelOnIdle;
        }

        private static void RegisterAndOpenPanelOnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes each queued request run once, even if it queues itself
            // again below.
            Rhino.RhinoApp.Idle -= RegisterAndOpenPanelOnIdle;
            _panelOpenPending = false;

            var panelId = SeltalinPanel.PanelId;
            if (Rhino.UI.Panels.IsPanelVisible(panelId))
            {
                _panelRegistered = true;
                _registrationAttempts = 0;
                return;
            }

            _registrationAttempts++;
            SeltalinPlugin.Instance.RegisterPanel();
            Rhino.UI.Panels.OpenPanel(panelId, true);
            _panelRegistered = Rhino.UI.Panels.GetPanel<SeltalinPanel>(Rhino.RhinoDoc.ActiveDoc) != null;
            if (_panelRegistered)
            {
                _registrationAttempts = 0;
                return;
            }

            // Failures on attempts 1 and 2 queue another Idle pass, and the third failure stops
            // and prints the message.
            if (_registrationAttempts < 3)
            {
                QueuePanelRegistrationAndOpen();
                return;
            }

            Rhino.RhinoApp.WriteLine("Seltalin: The panel could not open. Run Seltalin to retry.");
        }
    }
}
