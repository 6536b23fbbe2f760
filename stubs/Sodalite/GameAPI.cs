// Stand-in for the Sodalite mod's GameAPI: plain, it keeps the asset bundle paths it was asked to preload.
using System.Collections.Generic;

namespace Sodalite.Api
{
    public static class GameAPI
    {
        public static readonly List<string> PreloadedAssets = new List<string>();
        public static void PreloadAllAssets(string path) { PreloadedAssets.Add(path); }
    }
}
