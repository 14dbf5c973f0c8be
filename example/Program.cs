// The example host: it plays MelonLoader's and the game's part. It loads TimeFreeze.dll and reads
// one command a line from standard input (see Host and the README); at `quit` or the end of the
// input it unloads the mod.
using System;

namespace TimeFreeze.Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line)) { }
            host.Unload();
        }
    }
}
