/*
 * Serves update lookups from a local XML table of records instead of a remote service. The first
 * GetUpdates call on an empty table fills it: from updatedatasource.xml under a per-user or temp
 * folder when that file exists, otherwise by generating records from the static arrays and writing
 * them to that file for later runs. Each lookup scans the records with DbRecord.Matches against
 * the product settings, OS and .NET versions, and returns the first hit as UpdateData. Load and
 * save failures are logged and swallowed, which leaves the table as it was.
 */
namespace ValneRa.Server
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;
   using System.Linq;
   using System.Text;
   using System.Xml;
   using System.Xml.Serialization;

   using SOLVOFENUpdaterUtilities;

   /// <summary>
   ///    A version of IUpdateServer that retrieves update information
   ///    from a locally stored file instead of from a server.
   ///    
   ///    Allows testing the API without needing a server.
   /// </summary>
   public class MockServer : IUpdateServer
   {
      /// <summary>
      /// Filled on demand by GetUpdates; if a file load fails or yields no records, the count stays
      /// zero and the next call tries to load again.
      /// </summary>
      DbTable _dbTable = new DbTable();

      /// <summary>
      /// Relative folder appended to each candidate base folder in SpecialFolder and BaseFolder.
      /// </summary>
      private const string _subFolder = @"ObsaDex\Updater";

      /// <summary>
      /// Generated records use only the entry at index 1.
      /// </summary>
      private static readonly string[] _products =
      {
         "ObsaDex Updater",
         "Snagit",
         "Snagit 11",
         "Snagit 12",
         "Snagit 13",
         "Camtasia Studio"
      };

      /// <summary>
      /// Stored as major.minor; Matches pads them to four parts and compares only Major and Minor,
      /// so a caller on 6.1.7601 matches "6.1".
      /// </summary>
      private static readonly string[] _oses =
      {
         "5.1",
         "5.2",
         "6.0",
         "6.1",
         "6.2",
         "6.3",
         "10.0"
      };

      /// <summary>
      /// Generated records use only index 0, so every record has processor "x86", which is also the
      /// only value Matches accepts.
      /// </summary>
      private static readonly string[] _processors =
      {
         "x86",
         "x64",
         "ARM",
      };

      /// <summary>
      /// Generated records use only index 0.
      /// </summary>
      private static readonly string[] _languages =
      {
         "ENU",
         "DEU",
         "FRA",
         "KOR",
         "JPN"
      };

      /// <summary>
      /// Each license gets its own full set of generated records.
      /// </summary>
      private static readonly string[] _licenses =
      {
         "Single User",
         "Multi User",
         "Eval",
         "Academic"
      };

      /// <summary>
      /// Matches compares only the major part, so a caller on .NET 4.6 matches the "4.0", "4.5" and
      /// "4.6" records, and the first of them in table order is returned.
      /// </summary>
      private static readonly string[] _dotnetversions =
      {
         "2.0",
         "3.0",
         "3.5",
         "4.0",
         "4.5",
         "4.6"
      };

      /// <summary>
      /// Turned into the string "32" for DbRecord.Bitness, which Matches compares as a string with
      /// psvm.Bitness.
      /// </summary>
      private static readonly int[] _bits =
      {
         32,
         64
      };

      public UpdateData GetUpdates(ProductSettingViewModel psvm, Version os, Version dotNet)
      {
         if (_dbTable.Records.Count == 0)
         {
            PopulateDatabase(ref _dbTable);
         }

         Logging.Info("MockServer: GetUpdates for:");

         // Proc is logged as x86 because Matches requires that processor whatever the caller runs
         // on.
         Logging.Info(string.Format(
            "Product:{0} & CurVer:{1} & Lang:{2} & Lic:{3} & OS:{4} & .NET:{5} & Proc:x86 && Bit:{6} & KeyVer:{7}",
            psvm.ProductName, psvm.CurrentVersion, psvm.LanguageKey, psvm.KeyType, os, dotNet, psvm.Bitness, psvm.KeyVersion));

         // Returns the first matching record copied into a new UpdateData, or null when none
         // match; a stored OS or .NET string that Version cannot parse makes Matches throw out of
         // this call.
         return _dbTable.Records
            .Where(record => record.Matches(psvm, os, dotNet))
            .Select(record => new UpdateData
            {
               DownloadLink = record.DownloadLink,
               InfoLink = record.MarketingLink,
               FileHashCode = record.FileHashCode,
               NextVersion = record.NextVersion
            }).FirstOrDefault();
      }

      private static string InstallMsiUrl(string name)
      {
         return string.Format("C://installers/{0}", name);
      }

      /// <summary>
      /// Populate a dummy database of update capability records
      /// </summary>
      private static void PopulateDatabase(ref DbTable table)
      {
         var filename = FileName();

         if (File.Exists(filename))
         {
            PopulateDatabase(ref table, filename);
         }
         else
         {
            // 7 OS values × 4 licenses × 6 .NET versions × 5 records gives 840 records, all with
            // key version 0.
            foreach (var os in _oses)
            {
               foreach (var license in _licenses)
               {
                  foreach (var dotNetVersion in _dotnetversions)
                  {
                     // The five records chain 12.4.1 → 13.0.0 → 13.1.0 → 13.1.1 → 13.1.2 → 14.0.0.
                     // This first and the last one have an empty download link and hash, so
                     // CheckingState sets only InfoUrl and its HandleComplete reports a marketing
                     // message.
                     table.Records.Add(new DbRecord(
                        _products[1], "12.4.1", "13.0.0", _languages[0], license, os, _processors[0], _bits[0].ToString(), dotNetVersion,
                        "",
                        "http://www.updates.example/redirect.asp?target=updateeval&targetparam=SnagIt&product=snagit&lang=enu&ver=13.0.0&os=win", "", 0));

                     table.Records.Add(new DbRecord(
                        _products[1], "13.0.0", "13.1.0", _languages[0], license, os, _processors[0], _bits[0].ToString(), dotNetVersion,
                        InstallMsiUrl("Snagit13_1_0_bld7494.msi"),
                        "http://www.updates.example/redirect.asp?target=updateeval&targetparam=SnagIt&product=snagit&lang=enu&ver=13.0.0&os=win", "EA74A6C2D98FBEFA39F518A51E501DE549D5342F", 0));

                     table.Records.Add(new DbRecord(
                        _products[1], "13.1.0", "13.1.1", _languages[0], license, os, _processors[0], _bits[0].ToString(), dotNetVersion,
                        InstallMsiUrl("Snagit13_1_1_bld7662.msi"),
                        "http://www.updates.example/redirect.asp?target=updateeval&targetparam=SnagIt&product=snagit&lang=enu&ver=13.0.0&os=win", "EA13CB9D859A9A7F871AAE4065E6652D44271A56", 0));

                     table.Records.Add(new DbRecord(
                        _products[1], "13.1.1", "13.1.2", _languages[0], license, os, _processors[0], _bits[0].ToString(), dotNetVersion,
                        InstallMsiUrl("Snagit13_1_2_Bld7733.msi"),
                        "http://www.updates.example/redirect.asp?target=updateeval&targetparam=SnagIt&product=snagit&lang=enu&ver=13.0.0&os=win", "0816CA19A82F2543888C9DA830FE8A69F3347D75", 0));

                     table.Records.Add(new DbRecord(
                        _products[1], "13.1.2", "14.0.0", _languages[0], license, os, _processors[0], _bits[0].ToString(), dotNetVersion,
                        "",
                        "http://www.updates.example/redirect.asp?target=updateeval&targetparam=SnagIt&product=snagit&lang=enu&ver=12.0.0&os=win", "", 0));
                  }
               }
            }

            // Written out so later runs load the file instead of generating again.
            SaveDatabase(table, filename);
         }
      }

      private static void PopulateDatabase(ref DbTable table, string filename)
      {
         try
         {
            // The whole file is copied into memory before parsing; on any exception the error is
            // logged and table keeps its previous contents.
            using (Stream stream = new MemoryStream())
            {
               using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
               {
                  fileStream.CopyTo(stream);
                  // After CopyTo the memory stream sits at its end, so without this rewind the
                  // deserializer would read nothing.
                  stream.Position = 0;             // we aren't using the file stream when we call the Deserializer

                  var serializer = XmlSerializer.FromTypes(new[] { typeof(DbTable) })[0];

                  // DTD processing is prohibited, so a file containing a DTD fails to load and the
                  // error is logged.
                  using (XmlReader reader = new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit })
                  {
                     // Replaces the caller's table through ref.
                     table = serializer.Deserialize(reader) as DbTable;
                  }
               }
            }
         }
         catch (Exception exc)
         {
            Logging.Exception(exc);
         }
      }

      private static void SaveDatabase(DbTable table, string filename)
      {
         try
         {
            // FromTypes returns one serializer per type passed; index 0 is the one for DbTable.
            var serializer = XmlSerializer.FromTypes(new[] { typeof(DbTable) })[0];
            XmlSerializerNamespaces xmlNamespace = new XmlSerializerNamespaces();
            // The empty prefix mapping keeps xsi and xsd namespace declarations off the root
            // element.
            xmlNamespace.Add(string.Empty, string.Empty);    // this stops xml from outputting this garbage schema stuff

            using (MemoryStream stream = new MemoryStream())
            {
               // The parameterless UTF8Encoding writes no byte-order mark.
               using (XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding()))
               {
                  // Make output human readable
                  writer.Indentation = 4;
                  writer.IndentChar = ' ';
                  writer.Formatting = Formatting.Indented;

                  serializer.Serialize(writer, table, xmlNamespace);

                  // The table is serialized fully to memory before the file is opened, so a
                  // serialization exception leaves any existing file untouched.
                  stream.Position = 0;
                  // FileMode.Create truncates an existing file before the copy.
                  using (Stream fileStream = new FileStream(filename, FileMode.Create))
                  {
                     stream.CopyTo(fileStream);
                  }
               }
            }
         }
         catch (Exception exc)
         {
            Logging.Exception(exc);
         }
      }

      private static string FileName()
      {
         return Path.Combine(BaseFolder(), "updatedatasource.xml");
      }

      /// <summary>
      /// Find a common accesssable sub folder in the LocalApp, Personal, or Temp folders
      /// </summary>
      private static string BaseFolder()
      {
         // Tries local application data, then the personal folder, then the temp path; the temp
         // fallback is returned without creating the folder.
         var folder = SpecialFolder(Environment.SpecialFolder.LocalApplicationData);
         if (string.IsNullOrEmpty(folder))
         {
            folder = SpecialFolder(Environment.SpecialFolder.Personal);
            if (string.IsNullOrEmpty(folder))
            {
               folder = Path.Combine(Path.GetTempPath(), _subFolder);
            }
         }

         return folder;
      }

      private static string SpecialFolder(Environment.SpecialFolder specialFolder)
      {
         // GetFolderPath result plus the fixed subfolder.
         var folder = Path.Combine(Environment.GetFolderPath(specialFolder), _subFolder);
         if (Directory.Exists(folder))
         {
            return folder;
         }
         else
         {
            try
            {
               // Only UnauthorizedAccessException becomes an empty result that sends BaseFolder to
               // the next location; other directory errors propagate.
               Directory.CreateDirectory(folder);
               return folder;
            }
            catch (UnauthorizedAccessException)
            {
               return string.Empty;
            }
         }
      }
      /// <summary>
      /// This is where we will put all of our mock records.
      /// </summary>

      #region Table and Records

      public class DbTable
      {
         /// <summary>
         /// Records has only a getter; XmlSerializer fills a read-only List property by adding to
         /// the existing instance.
         /// </summary>
         private readonly List<DbRecord> _records = new List<DbRecord>();

         public List<DbRecord> Records
         {
            get { return _records; }
         }
      }

      public class DbRecord
      {
         /// <summary>
         /// XmlSerializer needs a public parameterless constructor to deserialize records.
         /// </summary>
         public DbRecord()
         {
         }

         [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "5", Justification = "Setters exist")]
         public DbRecord(string product, string currentVersion, string nextVersion, string language, string licenseType,
            string os, string processor, string bitness, string dotNetVersion, string downloadLink, string marketingLink,
            string fileHashCode, int keyVersion)
         {
            Product = product;
            CurrentVersion = currentVersion;
            NextVersion = nextVersion;
            Language = language;
            LicenseType = licenseType;
            OperatingSystem = os;
            Processor = processor;
            Bitness = bitness;
            DotNetVersion = dotNetVersion;
            DownloadLink = downloadLink;
            MarketingLink = marketingLink;
            FileHashCode = fileHashCode;
            KeyVersion = keyVersion;
         }

         /// <summary>
         /// Every field must match: strings with ordinal, case-sensitive ==, OS by Major and Minor,
         /// .NET by Major only, processor fixed at "x86" regardless of psvm, and KeyVersion by
         /// integer equality.
         /// </summary>
         public bool Matches(ProductSettingViewModel psvm, Version os, Version dotNet)
         {
            var dbOs = new Version(NormalizeVersion(OperatingSystem));
            var dbDotNet = new Version(NormalizeVersion(DotNetVersion));

            return (Product == psvm.ProductName &&
               CurrentVersion == psvm.CurrentVersion &&
               Language == psvm.LanguageKey &&
               LicenseType == psvm.KeyType &&
               dbOs.Major == os.Major &&
               dbOs.Minor == os.Minor &&
               dbDotNet.Major == dotNet.Major &&
               Processor == "x86" &&
               Bitness == psvm.Bitness &&
               KeyVersion == psvm.KeyVersion);
         }

         private static string NormalizeVersion(string version)
         {
            if (string.IsNullOrEmpty(version)) version = "0";
            var strings = version.Split('.').ToList();
            var max = strings.Count <= 4 ? strings.Count : 4;
            var builder = new StringBuilder();
            for (var i = 0; i < max; i++)
            {
               builder.Append(i == 0 ? strings[i] : "." + strings[i]);
            }
            for (var i = 0; i < 4 - strings.Count; i++)
            {
               builder.Append(".0");
            }

            return builder.ToString();
         }

         public string Product { get; set; }
         public string CurrentVersion { get; set; }
         public string NextVersion { get; set; }
         public string Language { get; set; }
         public string LicenseType { get; set; }
         public string OperatingSystem { get; set; }
         public string Processor { get; set; }
         public string Bitness { get; set; }
         public string DotNetVersion { get; set; }
         public string DownloadLink { get; set; }
         public string MarketingLink { get; set; }
         public string FileHashCode { get; set; }
         public int KeyVersion { get; set; }
      }
      #endregion
   }
}
