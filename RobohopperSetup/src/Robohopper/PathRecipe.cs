using System;
using System.IO;

namespace Robohopper
{
    internal static class PathRecipe
    {
        // Root canonica Mac del settings dedicato:
        //   $HOME/Library/Application Support/<BRAND>
        // HOME non risolvibile -> eccezione esplicita, MAI path relativo/parziale.
        internal static string MacCanonicalRoot(string brand)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
                home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
                throw new InvalidOperationException("HOME non risolvibile (fail-loud, mai path relativo).");
            return Path.Combine(home, "Library", "Application Support", brand);
        }
    }
}
