// The start: a stand-in for the Unity player that loads the game's scene and runs its frames; not the player.
using System;
using UnityEngine;

namespace PuppetAtelier.Player
{
    static class Program
    {
        /// <summary>Reads the player's own flags (-platform NAME, -batchmode, -screen-width/-height N), runs the
        /// [RuntimeInitializeOnLoadMethod]s, loads the scene, then runs frames until Application.Quit.</summary>
        static int Main(string[] args)
        {
            var platform = RuntimePlatform.LinuxPlayer;
            int width = 0, height = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-platform" && !Enum.TryParse(args[i + 1], out platform))
                {
                    Console.Error.WriteLine("Unknown platform " + args[i + 1] + "; one of: " + string.Join(", ", Enum.GetNames<RuntimePlatform>()));
                    return 2;
                }
                if (args[i] == "-screen-width") int.TryParse(args[i + 1], out width);
                if (args[i] == "-screen-height") int.TryParse(args[i + 1], out height);
            }
            PlayerLoop.SetPlatform(platform, Array.IndexOf(args, "-batchmode") >= 0);
            if (width > 0 && height > 0) PlayerLoop.SetScreen(width, height);
            PlayerLoop.RunInitializers(typeof(AtelierApp).Assembly);
            Scene.Build();
            return PlayerLoop.Run();
        }
    }
}
