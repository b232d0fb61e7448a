/*
 * Loads and saves one product's update state in the Product element that matches its name and
 * version. Each read and each save loads the whole file afresh, and a save writes the whole
 * document back. Changes made by others between this object's read and its save therefore survive,
 * except in the nine elements a save sets. An entry that doesn't exist is neither read nor
 * created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVOFENUpdaterUtilities
{
    /// <summary>
    /// The update state of one product name and version, kept in its entry of the settings file.
    /// </summary>
    public class ProductUpdateViewModel : IDisposable
    {
        private readonly KeyValuePair<string, string> _product;

        public ProductUpdateViewModel(KeyValuePair<string, string> product)
        {
            _product = product;
            ReadFromSettingsFile();
        }

        public StatusValue CurrentStatus { get; set; }
        public string Message { get; set; }
        public DateTime NextRun { get; set; }
        public string NextVersion { get; set; }
        public string FileHashCode { get; set; }
        public Uri InfoUrl { get; set; }
        public Uri DownloadUrl { get; set; }
        public string LocalFilePath { get; set; }
        public int RetryCount { get; set; }

        public void ReadFromSettingsFile()
        {
            var entry = SettingFileHelper.Find(SettingFileHelper.Load(), _product);
            if (entry == null)
            {
                return;
            }

            // An absent status reads as 0, Stage_00_CheckingForUpdate. The cast accepts any
            // integer, even one that no member names.
            CurrentStatus = (StatusValue)((int?)entry.Element("CurrentStatus") ?? 0);
            Message = (string)entry.Element("Message");
            // An absent NextRun reads as DateTime.MinValue, which is earlier than any real time.
            NextRun = (DateTime?)entry.Element("NextRun") ?? DateTime.MinValue;
            NextVersion = (string)entry.Element("NextVersion");
            FileHashCode = (string)entry.Element("FileHashCode");
            // An empty or missing URL becomes null rather than a Uri.
            InfoUrl = ToUri((string)entry.Element("InfoUrl"));
            DownloadUrl = ToUri((string)entry.Element("DownloadUrl"));
            LocalFilePath = (string)entry.Element("LocalFilePath");
            RetryCount = (int?)entry.Element("RetryCount") ?? 0;
        }

        /// <summary>
        /// Writes the update state into the product's entry; a product without an entry gets none.
        /// </summary>
        public void SaveToSettingsFile()
        {
            var document = SettingFileHelper.Load();
            var entry = SettingFileHelper.Find(document, _product);
            if (entry == null)
            {
                return;
            }

            // The status is stored as its number, for example Stage_12_CheckingInstallPhase as
            // "12", the form ReadFromSettingsFile casts back.
            entry.SetElementValue("CurrentStatus", ((int)CurrentStatus).ToString(CultureInfo.InvariantCulture));
            // A null string is written as an empty element, so the element exists after every
            // save. Reading it back gives an empty string, not null.
            entry.SetElementValue("Message", Message ?? string.Empty);
            // NextRun is written in XML date-time form, which the DateTime? cast on read parses
            // back.
            entry.SetElementValue("NextRun", NextRun);
            entry.SetElementValue("NextVersion", NextVersion ?? string.Empty);
            entry.SetElementValue("FileHashCode", FileHashCode ?? string.Empty);
            // OriginalString keeps the URL as it was given, so a save followed by a read returns
            // it unchanged.
            entry.SetElementValue("InfoUrl", InfoUrl == null ? string.Empty : InfoUrl.OriginalString);
            entry.SetElementValue("DownloadUrl", DownloadUrl == null ? string.Empty : DownloadUrl.OriginalString);
            entry.SetElementValue("LocalFilePath", LocalFilePath ?? string.Empty);
            entry.SetElementValue("RetryCount", RetryCount);
            SettingFileHelper.Save(document);
        }

        /// <summary>
        /// True when the version offered is one of the product's configured versions.
        /// </summary>
        public bool NextVersionAlreadyInstalled()
        {
            // Compares against the Version attribute of every entry with this product name, this
            // entry's own included. For example, entries 13.0.0 and 13.1.0 with NextVersion 13.1.0
            // give true.
            return SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct(_product.Key).Contains(NextVersion);
        }

        private static Uri ToUri(string value)
        {
            // new Uri throws UriFormatException on a relative or malformed value.
            return string.IsNullOrEmpty(value) ? null : new Uri(value);
        }

        public void Dispose()
        {
        }
    }
}
