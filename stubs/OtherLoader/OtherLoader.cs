// Stand-in for the OtherLoader mod: plain, it keeps the direct loads registered with it.
using System.Collections.Generic;

namespace OtherLoader
{
    public class DirectLoadMod
    {
        public string Path, Guid, Dependancy, LoadFirst, LoadAny, LoadLast;
    }

    public class OtherLoader
    {
        public static readonly List<DirectLoadMod> DirectLoadMods = new List<DirectLoadMod>();

        public static void RegisterDirectLoad(string folderPath, string guid, string dependancy, string loadFirst, string loadAny, string loadLast)
        {
            DirectLoadMods.Add(new DirectLoadMod { Path = folderPath, Guid = guid, Dependancy = dependancy, LoadFirst = loadFirst, LoadAny = loadAny, LoadLast = loadLast });
        }
    }
}
