/*
 * Loads system.ltx from the working directory and finds sections whose $spawn value, own or
 * inherited, repeats one already seen, then logs them sorted by file:line and prints their count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace LtxChecker
{
    class Program
    {
        static void Main(string[] args)
        {
            // Registered before IniFile reads, because code page 1251 is otherwise unavailable on
            // .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            IniFile system_ltx = new IniFile(Environment.CurrentDirectory, Path.Combine(Environment.CurrentDirectory, "system.ltx"));
            Dictionary<String, String> hash = new Dictionary<string, string>();
            SortedDictionary<String, IniFile.Section> dup = new SortedDictionary<string, IniFile.Section>();

            foreach (KeyValuePair<String, IniFile.Section> section in system_ltx.m_sections)
                if (section.Value.Values.ContainsKey("$spawn"))
                {
                    String spawnSection = section.Value.Values["$spawn"];
                    // An empty value or a literal pair of quotes counts as no spawn and is
                    // skipped.
                    if (spawnSection == "" || spawnSection == "\"\"")
                        continue;
                    // The first section seen with a value stays in hash; each later one goes to
                    // dup, keyed by its place.
                    if (hash.ContainsKey(spawnSection))
                        dup.Add(section.Value.Place, section.Value);
                    else
                        hash.Add(spawnSection, section.Key);
                }

            using (StreamWriter sw = new StreamWriter(Path.Combine(Environment.CurrentDirectory, "ltx_checker.log"), false, Encoding.GetEncoding(1251)))
                foreach (KeyValuePair<String, IniFile.Section> section in dup)
                    sw.WriteLine("{0} [{1}] $spawn={2}", section.Key, section.Value.Name, section.Value.Values["$spawn"]);
            Console.WriteLine("found {0} $spawn duplicates", dup.Count);
        }
    }
}
