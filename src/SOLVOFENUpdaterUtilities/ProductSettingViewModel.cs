/*
 * Holds one product's settings, keyed by a name/version pair, and fills them from the matching
 * Product element of the settings file when constructed. A missing entry leaves every property at
 * its default. Missing child elements read as null strings, 0 or false. ReadFromSettingsFile
 * reloads the file on each call, so calling it again picks up later changes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// The settings of one product name and version, read from the settings file.
    /// </summary>
    public class ProductSettingViewModel : IDisposable
    {
        private readonly KeyValuePair<string, string> _product;

        public ProductSettingViewModel(KeyValuePair<string, string> product)
        {
            _product = product;
            ReadFromSettingsFile();
        }

        public string ProductName
        {
            get { return _product.Key; }
        }

        public string CurrentVersion
        {
            get { return _product.Value; }
        }

        public string LanguageKey { get; set; }
        public string KeyType { get; set; }
        public string ActivationKey { get; set; }
        public string Bitness { get; set; }
        public int KeyVersion { get; set; }
        public bool ManualModeOnly { get; set; }

        /// <summary>
        /// The product's program, started again after a successful install.
        /// </summary>
        public string RestartProductAfterUpdate { get; set; }

        public void ReadFromSettingsFile()
        {
            var entry = SettingFileHelper.Find(SettingFileHelper.Load(), _product);
            if (entry == null)
            {
                return;
            }

            LanguageKey = (string)entry.Element("LanguageKey");
            KeyType = (string)entry.Element("KeyType");
            ActivationKey = (string)entry.Element("ActivationKey");
            Bitness = (string)entry.Element("Bitness");
            // The nullable cast turns an absent element into null, which becomes 0. A present
            // element that isn't a number throws FormatException.
            KeyVersion = (int?)entry.Element("KeyVersion") ?? 0;
            ManualModeOnly = (bool?)entry.Element("ManualModeOnly") ?? false;
            RestartProductAfterUpdate = (string)entry.Element("RestartProductAfterUpdate");
        }

        public bool IsProductRunning()
        {
            // An empty path means no known program, so the result is false without scanning
            // processes. For example C:\Apps\Snagit.exe checks for processes named Snagit.
            return !string.IsNullOrEmpty(RestartProductAfterUpdate) &&
                   ProcessHelpers.IsRunning(Path.GetFileNameWithoutExtension(RestartProductAfterUpdate));
        }

        public void Dispose()
        {
        }
    }
}
