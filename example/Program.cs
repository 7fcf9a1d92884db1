// The example host: the game's part only. src/Plugin.cs is not in the build yet (see README),
// so this host reads admin command lines from stdin and answers with what already compiles.
using System;
using Elralix.Admin;

static class Program
{
    static void Main()
    {
        Console.WriteLine("Renegades example host: src/Plugin.cs is not in the build yet; only src/Core is loaded.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().Split(' ', 2);
            if (words[0] != "elralix") { Console.WriteLine("команды начинаются с elralix"); continue; }
            var cmd = AdminCommand.Parse(words.Length > 1 ? words[1] : "");
            Console.WriteLine(AdminProtocol.Unknown(cmd.Verb, new string[0]));
        }
    }
}
