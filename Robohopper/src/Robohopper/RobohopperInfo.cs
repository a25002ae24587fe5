using System;
using Grasshopper.Kernel;

namespace Robohopper
{
    public class RobohopperInfo : GH_AssemblyInfo
    {
        public override string Name => "Robohopper";

        public override System.Drawing.Bitmap Icon
        {
            get
            {
                // The resource name must match the embedded icon. When it is absent, a null icon
                // is returned instead of an exception. The bitmap is copied, so it outlives the
                // stream closed here.
                using (var stream = System.Reflection.Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceStream("Robohopper.icon24"))
                {
                    if (stream == null) return null;
                    using (var img = new System.Drawing.Bitmap(stream)) return new System.Drawing.Bitmap(img);
                }
            }
        }

        public override string Description =>
            "Local bridge that lets an AI agent drive Grasshopper and Rhino over HTTP (ports 5200 and 9999).";

        /// <summary>
        /// This GUID identifies the assembly to Grasshopper and must stay stable across builds.
        /// </summary>
        public override Guid Id => new Guid("9F2C7A31-6D4E-4B8A-BF12-0A7E3C5D9E84");

        public override string Version => "0.6.0";

        public override string AuthorName => "Example Author";

        public override string AuthorContact => "author@example.com";

        public override GH_LibraryLicense License => GH_LibraryLicense.commercial;
    }
}
