// Stand-in for the installation's DreamShield.IDE.Commons string tables and the GUI property-command attribute (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DreamShield.IDE.Globalization
{
    /// <summary>
    /// Reads message tables (&lt;table&gt;.txt, one Key=Message a line) from a folder and formats their entries.
    /// </summary>
    public class GlobalizationEngine
    {
        private static readonly GlobalizationEngine local =
            new GlobalizationEngine(Path.GetDirectoryName(typeof(GlobalizationEngine).Assembly.Location));

        private readonly string folder;
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        private GlobalizationEngine(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Gets the engine reading the tables in the installation folder (the folder of this assembly).
        /// </summary>
        public static GlobalizationEngine LocalGlobalizationEngine
        {
            get { return local; }
        }

        /// <summary>
        /// Returns the table's entry for key formatted with args, or the key itself when the table lacks it.
        /// </summary>
        public string LoadString(string table, string key, params object[] args)
        {
            return LoadStringParam(table, key, args, false);
        }

        /// <summary>
        /// Returns the table's entry for key formatted with args; a missing key gives the key itself,
        /// or throws KeyNotFoundException when throwIfMissing is set.
        /// </summary>
        public string LoadStringParam(string table, string key, object[] args, bool throwIfMissing)
        {
            string entry;
            if (!GetTable(table).TryGetValue(key, out entry))
            {
                if (throwIfMissing)
                    throw new KeyNotFoundException(string.Format("No entry '{0}' in the table '{1}'.", key, table));
                return key;
            }
            return string.Format(CultureInfo.InvariantCulture, entry, args);
        }

        private Dictionary<string, string> GetTable(string table)
        {
            lock (tables)
            {
                Dictionary<string, string> entries;
                if (!tables.TryGetValue(table, out entries))
                {
                    entries = new Dictionary<string, string>(StringComparer.Ordinal);
                    string path = Path.Combine(folder, table + ".txt");
                    if (File.Exists(path))
                    {
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                                continue;
                            int eq = line.IndexOf('=');
                            if (eq > 0)
                                entries[line.Substring(0, eq)] = line.Substring(eq + 1);
                        }
                    }
                    tables.Add(table, entries);
                }
                return entries;
            }
        }
    }
}

namespace DreamShield.IDE.Commons.Gui.CommonControls
{
    /// <summary>
    /// Marks a property with a command button that calls a method of the object in the property editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class AutomatedPropertyCommandAttribute : Attribute
    {
        /// <summary>
        /// Creates the attribute; nothing reads its values.
        /// </summary>
        public AutomatedPropertyCommandAttribute(string commandKind, string methodName, string caption, bool enabled, int width)
        {
        }
    }
}
