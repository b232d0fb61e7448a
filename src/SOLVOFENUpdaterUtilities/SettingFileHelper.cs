/*
 * Reads and writes the settings file as an XML document whose Products root holds one Product
 * element for each name/version pair. Every public method loads the file afresh through Load. Load
 * returns an empty Products document when the file doesn't exist, and changes go through Save,
 * which creates the folder first. Find is the shared lookup, matching both the Name and Version
 * attributes. Nothing caches the document, so each call sees the last saved file, at the cost of
 * one file read per call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// The settings file, ProductSettings.xml in the updater's folder: one Product element for each
    /// product name and version, holding its settings and its update state.
    /// </summary>
    public static class SettingFileHelper
    {
        /// <summary>
        /// The updater registers itself under this name, paired with its assembly version.
        /// </summary>
        private const string UpdaterName = "ObsaDex Updater";

        private static string FileName
        {
            get { return Path.Combine(UpdaterHelpers.UpdaterFolder, "ProductSettings.xml"); }
        }

        public static int NumberOfConfiguredProducts
        {
            // Counts every Product element, the updater's own entry included.
            get { return Load().Root.Elements("Product").Count(); }
        }

        public static bool IsProductConfigured(KeyValuePair<string, string> product)
        {
            return Find(Load(), product) != null;
        }

        /// <summary>
        /// Adds the product with default settings, due for a check at once.
        /// </summary>
        public static void CreateDefaultSettingsForProduct(KeyValuePair<string, string> product)
        {
            var document = Load();
            // No check for an existing pair is made here. With duplicates, Find, and so every
            // reader, uses the first one.
            document.Root.Add(new XElement("Product",
                new XAttribute("Name", product.Key),
                new XAttribute("Version", product.Value),
                new XElement("LanguageKey", "ENU"),
                new XElement("KeyType", "Single User"),
                new XElement("ActivationKey", string.Empty),
                new XElement("Bitness", "32"),
                new XElement("KeyVersion", 0),
                new XElement("ManualModeOnly", false),
                new XElement("RestartProductAfterUpdate", string.Empty)));
            // Saved before the update state is written, because SaveToSettingsFile loads the file
            // and writes only into an entry it finds.
            Save(document);

            using (var update = new ProductUpdateViewModel(product))
            {
                // Setting NextRun to now makes the product due at once. The other state elements
                // are written with their defaults: status 0, empty strings and RetryCount 0.
                update.NextRun = DateTime.Now;
                update.SaveToSettingsFile();
            }
        }

        public static void CreateInitialSettingsForUpdater()
        {
            // ReSharper disable once PossibleNullReferenceException
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            CreateDefaultSettingsForProduct(new KeyValuePair<string, string>(UpdaterName, version));
        }

        public static void RemoveSettingsForProduct(KeyValuePair<string, string> product)
        {
            var document = Load();
            var entry = Find(document, product);
            if (entry != null)
            {
                entry.Remove();
                Save(document);
            }
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. It returns an empty list when no entry
        /// has that name.
        /// </summary>
        public static List<string> GetAllCurrentVersionsInstalledOfProduct(string productName)
        {
            return Load().Root.Elements("Product")
                .Where(e => (string)e.Attribute("Name") == productName)
                .Select(e => (string)e.Attribute("Version")).ToList();
        }

        /// <summary>
        /// Every configured product, as entries keyed by name with the version as value.
        /// </summary>
        public static List<DictionaryEntry> GetListOfProductsToCheck()
        {
            // Key and Value hold strings but are typed object in a DictionaryEntry.
            return Load().Root.Elements("Product")
                .Select(e => new DictionaryEntry((string)e.Attribute("Name"), (string)e.Attribute("Version"))).ToList();
        }

        internal static XDocument Load()
        {
            // A missing file isn't an error: readers get an empty Products root, and the first
            // Save creates the file. A malformed file makes XDocument.Load throw.
            return File.Exists(FileName) ? XDocument.Load(FileName) : new XDocument(new XElement("Products"));
        }

        internal static void Save(XDocument document)
        {
            Directory.CreateDirectory(UpdaterHelpers.UpdaterFolder);
            document.Save(FileName);
        }

        internal static XElement Find(XDocument document, KeyValuePair<string, string> product)
        {
            // Both attributes must match exactly and case-sensitively. The result is null when
            // nothing matches.
            return document.Root.Elements("Product").FirstOrDefault(e =>
                (string)e.Attribute("Name") == product.Key && (string)e.Attribute("Version") == product.Value);
        }
    }
}
