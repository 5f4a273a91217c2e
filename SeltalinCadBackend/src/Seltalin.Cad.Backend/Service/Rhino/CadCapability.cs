/*
 * Pairs a capability descriptor with the delegate that carries it out, plus a flag that tells
 * callers whether it must run on Rhino's UI thread.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

public sealed class CadCapability
{
    private readonly Func<JObject, bool, bool, JToken> _invoke;

    public CadCapability(
        CadCapabilityDescriptor descriptor,
        bool requiresRhinoUiThread,
        Func<JObject, bool, bool, JToken> invoke)
    {
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        RequiresRhinoUiThread = requiresRhinoUiThread;
        _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));
    }

    public CadCapabilityDescriptor Descriptor { get; }
    public bool RequiresRhinoUiThread { get; }

    public JToken Invoke(JObject arguments, bool includeDelta, bool includeHealth)
    {
        // A null argument object is replaced by an empty JObject, so the delegate never receives
        // null arguments.
        return _invoke(arguments ?? new JObject(), includeDelta, includeHealth);
    }
}
