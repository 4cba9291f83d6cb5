/*
 * Reads an INI-style configuration tree into a flat map of named sections, following #include
 * lines recursively so each included file adds its sections to the same dictionary. A section
 * header may name earlier sections as parents, whose values are copied in before the section's own
 * keys. Lines that come before any section are only reported on the console. Read runs from the
 * constructor, so the map is complete when construction returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace LtxChecker
{
    class IniFile
    {
        /// <summary>
        /// Holds sections from the root file and every include; a repeated section name makes Add
        /// throw.
        /// </summary>
        public Dictionary<string, Section> m_sections = new Dictionary<string, Section>();
        /// <summary>
        /// Directory prefix cut from each path to build the file:line labels, so every file read
        /// must lie under it.
        /// </summary>
        private string m_root;
        public IniFile(string root, string fileName)
        {
            m_root = root;
            Read(fileName);
        }
        /// <summary>
        /// Cuts the line at the first semicolon, so a semicolon inside a value also ends it, then
        /// trims only spaces and tabs.
        /// </summary>
        private string DeleteCommentAndSpaces(string line)
        {
            int index = line.IndexOf(';');

            if (index != -1)
                line = line.Substring(0, index);
            return line.Trim(new char[] { ' ', '\t' });
        }
        private void Read(string fileName)
        {
            // The extra character skipped is the separator after the root, e.g. root "C:\game" and
            // "C:\game\config\a.ltx" give "config\a.ltx".
            String displayName = fileName.Substring(m_root.Length + 1);
            using StreamReader sr = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read), Encoding.GetEncoding(1251));
            String line;

            // Local to each call, so an included file starts with no section, and after an include
            // returns, the following keys go back to this file's current section.
            Section cur_section = null;
            int line_no = 0;
            while ((line = sr.ReadLine()) != null)
            {
                ++line_no;
                line = DeleteCommentAndSpaces(line);
                if (line == "")
                    continue;

                if (line.StartsWith("#include"))
                {
                    // Takes the text between the first two double quotes after the directive; the
                    // path is then resolved against the including file's directory.
                    int index1 = line.IndexOf('\"', 9);
                    int index2 = line.IndexOf('\"', index1 + 1);
                    String file_name = line.Substring(index1 + 1, index2 - index1 - 1);
                    Read(Path.Combine(Path.GetDirectoryName(fileName), file_name));
                }
                else if (line.StartsWith("["))
                {
                    int index = line.IndexOf(']');
                    if (index == -1)
                        throw new Exception(String.Format("No closing bracket! [{0}:{1}]", displayName, line_no));
                    // Example: "[b]:a, c" gives the name "b" and the parent list "a, c"; the text
                    // after ']' is read only if a colon follows it.
                    String section_name = line.Substring(1, index - 1);
                    String parent_names = "";

                    index = line.IndexOf(':', index + 1);
                    if (index != -1)
                        parent_names = line.Substring(index + 1).Trim(new char[] { ' ', '\t' });

                    Section[] parents = new Section[0];
                    if (parent_names != "")
                    {
                        String[] parent_names_array = parent_names.Split(',');
                        parents = new Section[parent_names_array.Length];
                        for (int i = 0; i < parent_names_array.Length; ++i)
                        {
                            String parent_name = parent_names_array[i].Trim();
                            // A parent must already have been read, earlier in this file or in an
                            // include, or reading stops with an exception.
                            if (!m_sections.ContainsKey(parent_name))
                                throw new Exception(String.Format("Bad parent[{2}] in {0}:{1}", displayName, line_no, parent_name));
                            parents[i] = m_sections[parent_name];
                        }
                    }
                    String place = String.Format("{0}:{1}", displayName, line_no);
                    Section new_section = (parents.Length == 0) ? new Section(section_name, place) : new Section(section_name, place, parents);
                    m_sections.Add(section_name, new_section);
                    cur_section = new_section;
                }
                else if (cur_section == null)
                {
                    System.Console.WriteLine(String.Format("Skip line [{2}] in {0}:{1}", displayName, line_no, line));
                }
                else
                {
                    int index = line.IndexOf('=');
                    // A line without '=' becomes a key with an empty value; assigning through the
                    // indexer lets a later line override an inherited or earlier value.
                    String key = line, value = "";
                    if (index != -1)
                    {
                        key = line.Substring(0, index).Trim(new char[] { ' ', '\t' });
                        value = line.Substring(index + 1).Trim(new char[] { ' ', '\t' });
                    }
                    cur_section.Values[key] = value;
                }
            }
        }
        public class Section
        {
            public String Name;
            public String Place;
            public Dictionary<String, String> Values = new Dictionary<string, string>();

            public Section(String name, String place)
            {
                Name = name;
                Place = place;
            }

            /// <summary>
            /// Copies parents in the listed order, so a later parent wins on a shared key; the copy
            /// is a snapshot, so keys added to a parent afterwards are not seen.
            /// </summary>
            public Section(String name, String place, Section[] parents)
            {
                Name = name;
                Place = place;
                foreach (Section parent in parents)
                    foreach (KeyValuePair<String, String> value in parent.Values)
                        Values[value.Key] = value.Value;
            }
        }
    }
}
