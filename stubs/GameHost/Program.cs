// The host example's entry point: builds the world from the options, then runs typed lines from standard input.
using System;

namespace GameHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            World world;
            try
            {
                world = new World(args);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                System.Console.Error.WriteLine(ex.Message + "\nusage: GameHost [--data DIR] [--port N] [--connect HOST:PORT] [--name NAME] [--admin NAME] [--seed N]");
                return 2;
            }
            System.Console.Out.WriteLine("[Host] ready: " + (world.Connect == null ? "server" + (world.Port > 0 ? " on port " + world.Port : "") : "client of " + world.Connect)
                + ", player " + world.Name + ", data " + world.DataDir);
            string line;
            while (!world.Closed && (line = System.Console.In.ReadLine()) != null) world.Line(line);
            world.Quit();
            return 0;
        }
    }
}
