using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Admin
{
    /// <summary>
    /// One admin command line, after the module word: the verb (lower case) and the words after it as typed.
    /// </summary>
    public sealed class AdminCommand
    {
        public string Verb = "";
        public List<string> Args = new List<string>();

        public static AdminCommand Parse(string line)
        {
            var words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var c = new AdminCommand();
            if (words.Length == 0) return c;
            c.Verb = words[0].ToLowerInvariant();
            c.Args = words.Skip(1).ToList();
            return c;
        }
    }

    /// <summary>Reply texts shared by every admin module.</summary>
    public static class AdminProtocol
    {
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            var known = string.Join(", ", verbs);
            return string.IsNullOrEmpty(verb) ? "нет команды; есть: " + known : "неизвестное «" + verb + "»; есть: " + known;
        }
    }
}
