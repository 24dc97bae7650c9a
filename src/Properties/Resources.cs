using System.Drawing;

namespace JaldeNia.Properties
{
    internal static class Resources
    {
        // blank placeholder art, embedded
        internal static Image stop_download =>
            Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("JaldeNia.Properties.stop_download.png"));
    }
}
