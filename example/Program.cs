// The host's part: loads the DinguPet plug-in as the mod loader does, builds a small world and runs
// the game loop from typed commands, one a line (# starts a comment), read from standard input or
// from the file given as the argument. Settings and saves go to the current folder.
using System;
using System.IO;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        var host = new Host(Directory.GetCurrentDirectory(), Console.WriteLine);
        for (string line = input.ReadLine(); line != null; line = input.ReadLine()) host.Run(line);
    }
}
