// The host's part, as BepInEx and the game would play it: the plug-in assemblies in the game
// folder are loaded and each [BepInPlugin] class is added to a GameObject of its own, so Unity
// calls its Awake.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        // The plug-ins in the game folder: the two peers first, then LanviLin.
        public static readonly string[] PluginFiles = { "DraravoZoneMeter.dll", "DraravoPins.dll", "LanviLin.dll" };

        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var file in PluginFiles)
                foreach (var type in Assembly.LoadFrom(Path.Combine(folder, file)).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                        loaded.Add((BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type));
            return loaded;
        }
    }
}
