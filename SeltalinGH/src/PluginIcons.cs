using System;
using System.Drawing;

namespace SeltalinGH
{
    /// <summary>
    /// Loads the brand icon once.
    /// </summary>
    internal static class PluginIcons
    {
        internal const string ResourceName = "SeltalinGH.Resources.Seltalin.ico";

        /// <summary>
        /// The icon is loaded on first access and the same bitmap is reused afterwards. A load
        /// failure is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<Bitmap> ComponentIcon = new Lazy<Bitmap>(LoadComponentIcon);

        internal static Bitmap Component => ComponentIcon.Value;

        private static Bitmap LoadComponentIcon()
        {
            using var stream = typeof(PluginIcons).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing embedded icon resource {ResourceName}.");
            // Only the icon is disposed. ToBitmap returns a separate bitmap that outlives it.
            using var icon = new Icon(stream);
            return icon.ToBitmap();
        }
    }
}
