// Stand-in for the game's TaleWorlds.DotNet, only what DeflectiveArmor and its example host call; it is not the game.
using System;

namespace TaleWorlds.DotNet
{
    public static class BasePath
    {
        // The game's root folder, ending in '/': the running program's folder unless a host sets another.
        public static string Name { get; set; } = AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";
    }
}
