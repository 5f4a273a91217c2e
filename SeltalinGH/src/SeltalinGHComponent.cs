/*
 * Runs a Grasshopper component that claims a loopback MCP server on one chosen port through a
 * Rhino plugin reached only by reflection, and reports that server's live status. SolveInstance
 * reads the single port value and passes it to RequestPort, which queues the acquire or release
 * onto the Rhino UI thread. Document add, load, unload and remove events start or tear down a
 * 1.5-second UI timer, and the teardown releases the server. The timer and the shared panel's
 * Changed event drive RefreshConnectionStatus, which feeds PublishStatus. The _lifetime and
 * _configuration counters are captured before each queued or awaited step and compared afterwards,
 * so work from an earlier document attachment or port choice is dropped.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.UI;

namespace SeltalinGH
{
    public class SeltalinGHComponent : GH_Component
    {
        /// <summary>
        /// Used to find the plugin whose assembly holds the server controller type; SeltalinGHPanel
        /// looks up the same plugin with the same value.
        /// </summary>
        private static readonly Guid RhinoPluginId = new Guid("A3D7E1F0-8B2C-4D5E-9F6A-1C3B5D7E9F0A");
        /// <summary>
        /// Static, so every instance of this component shares one panel controller, and each
        /// instance passes _ownerToken when it shows or closes the panel.
        /// </summary>
        private static readonly PanelWindowController Panel = new PanelWindowController(() => new SeltalinGHWindow());

        internal const int DefaultPort = 26930;
        private Eto.Forms.UITimer _statusTimer;
        private GH_Document _document;
        /// <summary>
        /// Random per instance; it identifies this component in every acquire, release and panel
        /// call.
        /// </summary>
        private readonly string _ownerToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Incremented on each attach to a document and on each stop; queued UI callbacks return
        /// early if the value they captured no longer matches.
        /// </summary>
        private int _lifetime;
        /// <summary>
        /// Incremented for each applied port request and on stop, so status results gathered under
        /// an earlier port are discarded.
        /// </summary>
        private int _configuration;
        private int _requestedPort;
        private string _requestedPortError;
        private bool _claimed;
        /// <summary>
        /// While a request is queued, later calls only overwrite _requestedPort and
        /// _requestedPortError, and the single queued callback applies the latest values.
        /// </summary>
        private bool _configurationPending;
        /// <summary>
        /// Prevents overlapping status polls when the timer fires while an earlier poll is still
        /// awaiting the adapter.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// Set after a successful acquire; the first poll that returns a non-empty URL reloads the
        /// panel once and clears it.
        /// </summary>
        private bool _refreshWhenReady;
        private string _lifecycleError;
        private string _connectionStatus = "Connecting to MCP… · No active agent";
        private string _publicUrl;
        /// <summary>
        /// The last published text; it starts equal to _connectionStatus, so a first PublishStatus
        /// with no error and no URL changes nothing.
        /// </summary>
        private string _outputStatus = "Connecting to MCP… · No active agent";

        public SeltalinGHComponent()
            : base(
                "Seltalin",
                "Ox",
                "Start the Rhino/Grasshopper MCP server and monitor its live connection",
                "Params",
                "Util"
            ) { }

        public override Guid ComponentGuid => new Guid("F1A2B3C4-D5E6-7890-ABCD-EF1234567890");
        protected override Bitmap Icon => PluginIcons.Component;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override void CreateAttributes() => m_attributes = new SeltalinGHAttributes(this);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Without a connected source, P supplies the default port from DefaultPort.
            pManager.AddIntegerParameter("HttpPort", "P", "Loopback HTTP port for the MCP server (1-65535)", GH_ParamAccess.item, DefaultPort);
            // Optional lets an empty P still reach SolveInstance, where a count other than one is
            // reported as a port error.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Live MCP connection status, active agent, and public endpoint URL", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The port applies to the whole component, so only the first iteration acts; later
            // iterations would repeat the same request.
            if (DA.Iteration != 0) return;
            int port = DefaultPort;
            // Counts items across all branches, so two values in one list, or one value in each of
            // two branches, are both rejected; port 0 then takes the out-of-range path with this
            // message.
            if (Params.Input[0].VolatileDataCount != 1)
            {
                RequestPort(0, "Provide exactly one HTTP port value across the entire P input. Lists and multiple branches are not supported.");
            }
            else
            {
                // A failed read becomes 0, which RequestPort treats as out of range and reports
                // with the generic range message.
                if (!DA.GetData(0, ref port)) port = 0;
                RequestPort(port);
            }
            // RequestPort applies asynchronously, so the warning and the output reflect the most
            // recently applied request, not necessarily this one.
            string error = _lifecycleError ?? Panel.Error;
            if (error != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, error);
            DA.SetData(0, _outputStatus);
        }

        /// <summary>
        /// After the base read, removes any input named Open that is a boolean parameter or has
        /// nickname O, recreates the port input with its default if no input remains, and marks a
        /// single remaining input optional.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader)) return false;
            // Iterates backwards so unregistering an input does not shift the indices still to be
            // checked.
            for (int i = Params.Input.Count - 1; i >= 0; i--)
                if (Params.Input[i].Name == "Open" && (Params.Input[i] is Param_Boolean || Params.Input[i].NickName == "O"))
                    Params.UnregisterInputParameter(Params.Input[i], true);
            if (Params.Input.Count == 0)
            {
                var portParam = new Param_Integer
                {
                    Name = "HttpPort",
                    NickName = "P",
                    Description = "Loopback HTTP port for the MCP server (1-65535)",
                    Access = GH_ParamAccess.item
                };
                portParam.SetPersistentData(new GH_Integer(DefaultPort));
                Params.RegisterInputParam(portParam);
            }
            if (Params.Input.Count == 1) Params.Input[0].Optional = true;
            Params.OnParametersChanged();
            return true;
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            StartStatusUpdates(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Released before the base call, while the component still belongs to the document.
            StopAndRelease();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            base.DocumentContextChanged(document, context);
            if (context == GH_DocumentContext.Unloaded) StopAndRelease();
            else if (context == GH_DocumentContext.Open || context == GH_DocumentContext.Loaded)
            {
                StartStatusUpdates(document);
                // StopAndRelease cleared _claimed on unload, so the last port is requested again;
                // passing the stored error keeps a rejected input's own message. Nothing is
                // requested while an error stands; the next solve requests again.
                if (_requestedPort != 0 && _lifecycleError == null) RequestPort(_requestedPort, _requestedPortError);
            }
        }

        /// <summary>
        /// Acts only while this instance holds the server and is attached to a document; it then
        /// shows the shared panel and refreshes status immediately.
        /// </summary>
        internal void OpenPanel()
        {
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (!_claimed || _document == null) return;
                Panel.ShowOrRestore(_ownerToken);
                PublishStatus();
                _ = RefreshConnectionStatus();
            }));
        }

        /// <summary>
        /// Returns null when the plugin is not loaded or the type is absent; callers use ?. so a
        /// missing backend makes a release a no-op and an acquire report the backend as
        /// unavailable.
        /// </summary>
        private static Type GetController() =>
            Rhino.PlugIns.PlugIn.Find(RhinoPluginId)?.GetType().Assembly.GetType("Seltalin.Cad.Host.Rhino.CadTransportServerController");

        private void RequestPort(int port, string validationError = null)
        {
            // A solve with an unchanged, already claimed port returns here, so recomputing does
            // not restart the server.
            if (_document == null || (_claimed && _requestedPort == port)) return;
            _requestedPort = port;
            _requestedPortError = validationError;
            if (_configurationPending) return;
            _configurationPending = true;
            // Captured so the queued work can tell whether StopAndRelease or a reattach happened
            // in the meantime.
            int lifetime = _lifetime;
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                _configurationPending = false;
                if (_document == null || lifetime != _lifetime) return;
                // Invalidates any poll still in flight for the previous port.
                _configuration++;
                _publicUrl = null;
                _refreshWhenReady = false;
                _connectionStatus = "Connecting to MCP… · No active agent";
                try
                {
                    // Example: 0 (from a bad or missing read) or 70000 releases any server this
                    // instance held and closes its panel.
                    if (_requestedPort < 1 || _requestedPort > 65535)
                    {
                        GetController()?.GetMethod("ReleaseComponentServer")?.Invoke(null, new object[] { _ownerToken });
                        Panel.Close(_ownerToken);
                        _claimed = false;
                        _lifecycleError = _requestedPortError ?? "HTTP port must be an integer from 1 to 65535.";
                    }
                    else
                    {
                        // The plugin must be loaded before GetController can find the controller
                        // type.
                        SeltalinGHPanel.EnsureRhinoBackendLoaded();
                        var acquire = GetController()?.GetMethod("AcquireComponentServer");
                        // The acquire method reports success by returning null and failure by
                        // returning an error message.
                        _lifecycleError = acquire == null
                            ? "The MCP backend is unavailable. Reinstall Seltalin."
                            : acquire.Invoke(null, new object[] { _ownerToken, _requestedPort }) as string;
                        _claimed = _lifecycleError == null;
                        _refreshWhenReady = _claimed;
                    }
                }
                catch (Exception)
                {
                    _claimed = false;
                    _lifecycleError = "The MCP server could not start. Check the port and recompute this component.";
                }
                if (!_claimed)
                {
                    Panel.Close(_ownerToken);
                    _connectionStatus = "MCP unavailable · No active agent";
                }
                PublishStatus();
                // Refreshes status straight away; RefreshConnectionStatus returns at once when
                // nothing is claimed.
                _ = RefreshConnectionStatus();
            }));
        }

        private void StartStatusUpdates(GH_Document document)
        {
            // Prevents a second timer and a second Changed subscription for the same document.
            if (_document == document && _statusTimer != null) return;
            _document = document;
            // A teardown already queued by StopAndRelease sees the new value and skips, so a quick
            // remove and re-add keeps the existing timer and subscription.
            int lifetime = ++_lifetime;
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (lifetime != _lifetime || _document != document || _statusTimer != null) return;
                Panel.Changed += OnPanelChanged;
                // Eto's UITimer interval is in seconds, so status is polled every 1.5 seconds.
                _statusTimer = new Eto.Forms.UITimer { Interval = 1.5 };
                _statusTimer.Elapsed += OnStatusTick;
                _statusTimer.Start();
            }));
        }

        /// <summary>
        /// Resets fields immediately on the calling thread, so queued RequestPort and poll
        /// callbacks see the changed counters; the UI-thread part unsubscribes, disposes the timer,
        /// releases the server and closes the panel.
        /// </summary>
        private void StopAndRelease()
        {
            _document = null;
            int lifetime = ++_lifetime;
            _configuration++;
            _configurationPending = false;
            _claimed = false;
            _refreshWhenReady = false;
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Skips teardown if the component was attached again after this stop was queued.
                if (lifetime != _lifetime || _document != null) return;
                Panel.Changed -= OnPanelChanged;
                if (_statusTimer != null)
                {
                    _statusTimer.Stop();
                    _statusTimer.Elapsed -= OnStatusTick;
                    _statusTimer.Dispose();
                    _statusTimer = null;
                }
                try
                {
                    GetController()?.GetMethod("ReleaseComponentServer")?.Invoke(null, new object[] { _ownerToken });
                }
                catch (Exception)
                {
                    // A failed release is only logged; the panel is still closed.
                    Rhino.RhinoApp.WriteLine("Seltalin: The component's MCP server could not be stopped cleanly.");
                }
                Panel.Close(_ownerToken);
            }));
        }

        private void OnStatusTick(object sender, EventArgs args) => _ = RefreshConnectionStatus();

        /// <summary>
        /// Republishes when the panel changes, since Panel.Error is part of the published text.
        /// </summary>
        private void OnPanelChanged(object sender, EventArgs args) => PublishStatus();

        /// <summary>
        /// Snapshots the document and both counters, asks the running adapter for its status and
        /// public URL, then applies the results on the UI thread only if nothing changed meanwhile.
        /// </summary>
        private async Task RefreshConnectionStatus()
        {
            if (_polling || _document == null || !_claimed) return;
            _polling = true;
            GH_Document document = _document;
            int configuration = _configuration;
            int lifetime = _lifetime;
            // Stays as the result when no adapter is running, a method is missing, or a call
            // throws.
            string status = "MCP unavailable · No active agent";
            string url = null;
            try
            {
                object adapter = SeltalinGHPanel.GetRunningAdapter();
                // The adapter methods are expected to return Task<string>; any other return type
                // leaves the defaults.
                if (adapter?.GetType().GetMethod("ConnectionStatus")?.Invoke(adapter, null) is Task<string> statusTask)
                    status = await statusTask;
                if (adapter?.GetType().GetMethod("PublicMcpUrl")?.Invoke(adapter, null) is Task<string> urlTask)
                    url = await urlTask;
            }
            catch (Exception)
            {
                /* The status is published as unavailable. */
            }
            finally
            {
                // Cleared in finally so a failed call cannot block later polls.
                _polling = false;
            }
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Drops results if a stop, a reattach or a new port request happened while
                // awaiting.
                if (lifetime != _lifetime || configuration != _configuration || _document != document) return;
                _connectionStatus = status;
                _publicUrl = url;
                if (_refreshWhenReady && !string.IsNullOrEmpty(url))
                {
                    _refreshWhenReady = false;
                    Panel.RefreshIfOpen(_ownerToken);
                }
                PublishStatus();
            }));
        }

        /// <summary>
        /// Builds the status text from an optional error line, the connection status and an
        /// optional URL line. Example: error "E", status "A · B", URL "U" give "E\nA · B\nU" and
        /// the message "MCP unavailable"; with no error the message is the trimmed text before the
        /// first '·', here "A".
        /// </summary>
        private void PublishStatus()
        {
            string error = _lifecycleError ?? Panel.Error;
            string status = error == null ? _connectionStatus : error + "\n" + _connectionStatus;
            if (!string.IsNullOrEmpty(_publicUrl)) status = status + "\n" + _publicUrl;
            // Unchanged text returns early, so the 1.5-second polls do not redraw the canvas
            // needlessly.
            if (status == _outputStatus) return;
            _outputStatus = status;
            Message = error == null ? _connectionStatus.Split('·')[0].Trim() : "MCP unavailable";
            // The message under the component can change width, so the layout is recomputed.
            Attributes?.ExpireLayout();
            // When detached, the text is stored but no output or display is updated.
            if (_document == null) return;
            if (Params.Output.Count > 0) UpdateStatusOutput(Params.Output[0], status);
            OnDisplayExpired(true);
        }

        /// <summary>
        /// Replaces the output's data with one string at path {0}, so the output shows the current
        /// status without a new solution.
        /// </summary>
        internal static void UpdateStatusOutput(IGH_Param output, string status)
        {
            output.VolatileData.Clear();
            output.AddVolatileData(new GH_Path(0), 0, new GH_String(status));
        }
    }
}
