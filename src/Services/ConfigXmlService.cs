/*
 * Reads and edits the DLL reference list in Config.xml. The list is the string elements under the
 * first ArrayOfString element found anywhere in the document, and each entry is
 * ReferencePathPrefix followed by a DLL file name. Every method loads the file fresh, compares
 * entries without regard to case, and saves only when something changed. Errors are caught and
 * mapped to bool or an empty list, except in CreateBackup, whose File.Copy exceptions reach the
 * caller. For a missing file, the add and lookup methods return false, while the remove methods
 * return true.
 */
using System.Xml.Linq;

namespace TelsaRel.Services;

/// <summary>
/// Service for managing NinjaTrader Config.xml DLL references
/// </summary>
public class ConfigXmlService : IConfigXmlService
{
    /// <summary>
    /// The file name is appended directly after the trailing backslash; GetAllReferences strips
    /// this prefix back off.
    /// </summary>
    private const string ReferencePathPrefix = "*MyDocuments*\\NinjaTrader 8\\bin\\Custom\\";

    /// <summary>
    /// Returns true both when the reference is added and when it already existed; in the second
    /// case the file is not written. Unlike AddDllReferences, this method builds a
    /// References/ArrayOfString pair when no ArrayOfString exists, reusing an existing References
    /// element under the root.
    /// </summary>
    public bool AddDllReference(string configPath, string dllFileName)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }

            var doc = XDocument.Load(configPath);
            // Descendants searches the whole document and takes the first ArrayOfString in
            // document order, wherever it sits.
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                // If there's no References array, create it
                var root = doc.Root;
                if (root == null) return false;

                var referencesElement = root.Element("References");
                if (referencesElement == null)
                {
                    referencesElement = new XElement("References");
                    root.Add(referencesElement);
                }

                // The new list declares the xsd and xsi namespace prefixes.
                referencesArray = new XElement("ArrayOfString",
                    new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                    new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"));
                referencesElement.Add(referencesArray);
            }

            // For example, "Foo.dll" becomes ReferencePathPrefix followed by "Foo.dll".
            var referencePath = $"{ReferencePathPrefix}{dllFileName}";

            // Check if reference already exists
            var exists = referencesArray.Elements("string")
                .Any(e => e.Value.Equals(referencePath, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                referencesArray.Add(new XElement("string", referencePath));
                doc.Save(configPath);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Add multiple DLL references to Config.xml
    /// </summary>
    public bool AddDllReferences(string configPath, IEnumerable<string> dllFileNames)
    {
        // The whole batch is saved once. An input name repeated twice is added only once, because
        // the second pass sees the element the first one added. Returns false, without creating
        // anything, when no ArrayOfString exists.
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }

            var doc = XDocument.Load(configPath);
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                return false;
            }

            var modified = false;
            foreach (var dllFileName in dllFileNames)
            {
                var referencePath = $"{ReferencePathPrefix}{dllFileName}";

                var exists = referencesArray.Elements("string")
                    .Any(e => e.Value.Equals(referencePath, StringComparison.OrdinalIgnoreCase));

                if (!exists)
                {
                    referencesArray.Add(new XElement("string", referencePath));
                    modified = true;
                }
            }

            if (modified)
            {
                doc.Save(configPath);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Remove a DLL reference from Config.xml
    /// </summary>
    public bool RemoveDllReference(string configPath, string dllFileName)
    {
        // Removes only the first matching element, so any duplicate entries for the same DLL
        // remain.
        try
        {
            if (!File.Exists(configPath))
            {
                return true; // Nothing to remove
            }

            var doc = XDocument.Load(configPath);
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                return true; // Nothing to remove
            }

            var referencePath = $"{ReferencePathPrefix}{dllFileName}";

            var elementToRemove = referencesArray.Elements("string")
                .FirstOrDefault(e => e.Value.Equals(referencePath, StringComparison.OrdinalIgnoreCase));

            if (elementToRemove != null)
            {
                elementToRemove.Remove();
                doc.Save(configPath);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Remove multiple DLL references from Config.xml
    /// </summary>
    public bool RemoveDllReferences(string configPath, IEnumerable<string> dllFileNames)
    {
        // Each input name removes at most one matching element, and a single save covers the whole
        // batch; names with no match are ignored and still count as success.
        try
        {
            if (!File.Exists(configPath))
            {
                return true; // Nothing to remove
            }

            var doc = XDocument.Load(configPath);
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                return true; // Nothing to remove
            }

            var modified = false;

            foreach (var dllFileName in dllFileNames)
            {
                var referencePath = $"{ReferencePathPrefix}{dllFileName}";

                var elementToRemove = referencesArray.Elements("string")
                    .FirstOrDefault(e => e.Value.Equals(referencePath, StringComparison.OrdinalIgnoreCase));

                if (elementToRemove != null)
                {
                    elementToRemove.Remove();
                    modified = true;
                }
            }

            if (modified)
            {
                doc.Save(configPath);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Create a backup of Config.xml with timestamp and return its path
    /// </summary>
    public string CreateBackup(string configPath)
    {
        // The timestamp uses local time to the second, so two backups made in the same second
        // share a name, and the second copy overwrites the first.
        var backupPath = $"{configPath}.backup_{DateTime.Now:yyyyMMdd_HHmmss}";
        File.Copy(configPath, backupPath, overwrite: true);
        return backupPath;
    }

    /// <summary>
    /// Check if a DLL reference exists in Config.xml
    /// </summary>
    public bool ReferenceExists(string configPath, string dllFileName)
    {
        // Returns false for a missing file, a missing list, or any load error, so false does not
        // distinguish "absent" from "unreadable".
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }

            var doc = XDocument.Load(configPath);
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                return false;
            }

            var referencePath = $"{ReferencePathPrefix}{dllFileName}";
            return referencesArray.Elements("string")
                .Any(e => e.Value.Equals(referencePath, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Get all Custom DLL references from Config.xml (returns empty list on error)
    /// </summary>
    public IReadOnlyList<string> GetAllReferences(string configPath)
    {
        // Entries without ReferencePathPrefix are dropped, and the rest come back as bare file
        // names, e.g. the prefix followed by "A.dll" yields "A.dll"; the original order is kept.
        try
        {
            if (!File.Exists(configPath))
            {
                return Array.Empty<string>();
            }

            var doc = XDocument.Load(configPath);
            var referencesArray = doc.Descendants("ArrayOfString").FirstOrDefault();

            if (referencesArray == null)
            {
                return Array.Empty<string>();
            }

            return referencesArray.Elements("string")
                .Select(e => e.Value)
                .Where(v => v.StartsWith(ReferencePathPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Substring(ReferencePathPrefix.Length))
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }
}
