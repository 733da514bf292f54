// Stand-in for the game client (otclient_gl_x64.exe), which can't be had here:
// it records its arguments and working folder and exits; it is not the game.
using System;
using System.IO;

namespace MelreTix
{
    /// <summary>Writes one line with its arguments and working folder, to standard output and client-started.log.</summary>
    internal static class GameClient
    {
        private static void Main(string[] args)
        {
            string line = "argumentos: " + string.Join(" ", args) + " | pasta: " + Environment.CurrentDirectory;
            Console.WriteLine(line);
            File.AppendAllText("client-started.log", line + Environment.NewLine);
        }
    }
}
