// Starts the host: loads the mod as the loader would, boots the placeholder game and runs a session of
// typed commands from the file given as the argument, or from standard input.
using System;
using System.Globalization;
using System.IO;

namespace Host
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var world = World.Start(Console.Out);
            if (args.Length > 0)
            {
                if (!File.Exists(args[0])) { Console.WriteLine("no session file " + args[0]); return 2; }
                using var r = File.OpenText(args[0]);
                world.Run(r);
            }
            else world.Run(Console.In);
            return 0;
        }
    }
}
