/*
 * Turns on C# code execution through an environment variable, runs a snippet that adds one point,
 * and checks that its printed output, return value and added-object delta match the document; the
 * variable is cleared in finally even when an assertion fails.
 */
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Service.Rhino;

namespace Seltalin.Tests;

public class RhinoMcpDispatchTests
{
    [Fact]
    public void CSharpActionAddsAPointAndReportsItsIdInTheDelta()
    {
        var doc = RhinoHost.Start();
        Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_CSHARP", "1");
        try
        {
            var capability = new RhinoMcpCapabilities().DiscoverCapabilities()
                .Single(item => item.Descriptor.Name == "execute_rhinocommon_csharp_code");
            // Runs on the Eto UI thread through RhinoHost.Ui.
            var result = (JObject)RhinoHost.Ui(() => capability.Invoke(
                new JObject { ["code"] = "output.Append(\"added\"); return doc.Objects.AddPoint(new Point3d(1, 2, 3)).ToString();" },
                true, false));

            Assert.True(result.Value<bool>("success"), result.ToString());
            Assert.Equal("added", result.Value<string>("output"));
            var added = Assert.Single(result["_delta"]["added"]!);
            // The snippet returns the new point's id, so it must equal the single delta entry.
            Assert.Equal(result.Value<string>("result"), added.Value<string>());
            Assert.Contains(doc.Objects, item => item.Id.ToString() == added.Value<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_CSHARP", null);
        }
    }
}
