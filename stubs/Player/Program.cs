// The start: a stand-in for the Unity player that loads the game's scene and runs its frames; not the player.
using System;

namespace PuppetAtelier.Player
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("Puppet Atelier player stand-in");
            return 0;
        }
    }
}
