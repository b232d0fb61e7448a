/*
 * Command-line entry point of an updater that lets one process run at a time and picks its work
 * from the first argument. It does one of three things: answers a version query through the exit
 * code (1 or 0), edits product settings and exits, or runs the update state machine for one
 * product or for all due products. ParseArgs must run first, because it fills the static fields
 * that GetUpdateVersionInfo, GetListOfProjectsToBeUpdated and CheckForUpdatesIfDueAndInstall later
 * read. On the update path, settings/update view-model pairs are collected into a static list,
 * each pair is passed to StateManager, and every listed pair is disposed in Main's finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using ValneRa;
using ValneRa.Server;
using ValneRa.StateClasses;
using SOLVOFENUpdaterUtilities;

namespace ValneRa
{
    class Program
    {
        // ReSharper disable once InconsistentNaming
        private const string InternalUpdaterName = "ObsaDex Updater";

        /// <summary>
        /// Keeps one product's settings and update state together, so they are processed as a unit
        /// and disposed together.
        /// </summary>
        private struct ProductSettingAndUpdate
        {
            public ProductSettingViewModel settings;
            public ProductUpdateViewModel update;
        }

        /// <summary>
        /// The mutex is created as initially owned, so the first process already holds it. Any
        /// later process gets a handle without ownership, and its zero-timeout WaitOne fails at
        /// once. The static field keeps the mutex alive for the whole run.
        /// </summary>
        private static readonly Mutex SingleAppInstance = new Mutex(true, "{2F6F2976-0521-4978-8009-F7B09733C2E2}");
        /// <summary>
        /// Set only when a third argument on the single-product path equals "install", ignoring
        /// case; it is passed through to StateManager.
        /// </summary>
        private static bool _forceInstallOfProduct = false;
        private static bool _checkingForNewVersion = false;
        private static bool _checkingForSameMajor = false;
        /// <summary>
        /// Filled by GetListOfProjectsToBeUpdated; the entries belong to this list until Main's
        /// finally disposes them.
        /// </summary>
        private static List<ProductSettingAndUpdate> _productsToBeChecked;

        /// <summary>
        /// Holds either "All" with an empty version, or a product name and a version already
        /// confirmed as installed by ParseArgs.
        /// </summary>
        private static string _projectToUpdate;
        private static string _versionToUpdate;
        /// <summary>
        /// Read only by the two version-check modes, through GetUpdateVersionInfo.
        /// </summary>
        private static string _productNameToCheck;
        private static string _productVersionToCheck;
        
        [STAThread]
        private static int Main(string[] args)
        {
            Logging.Info("Begin Execution");
            // ensure only one instance running
            if (!SingleAppInstance.WaitOne(TimeSpan.Zero, true))
            {
                Logging.Info("Not the first instance, so exiting...");
                return 0;
            }

            try
            {
                // used to process args like add, remove etc
                bool isParseSuccessful = ParseArgs(args);
                
                // Only the two check modes, "all", and an installed product/version pair make
                // ParseArgs return true. "add", "remove", "createlogsource", "removetask" and
                // "reseterrors" therefore do their work and finish here with exit code 0.
                if (!isParseSuccessful)
                {
                    Logging.Warning("Parsing arguments returned false, so exiting...");
                    return 0;
                }

                Version installedVersion, alreadyFoundVersion, nextVersion;

                if (_checkingForNewVersion)
                {
                    // Anything thrown in here, including the throw from CheckingState.GetUpdate,
                    // reaches the outer catch, so the query answers 0.
                    GetUpdateVersionInfo(out installedVersion, out alreadyFoundVersion, out nextVersion);

                    // error cases, such as if value(s) not found in the database and therefore could not make decision, or we don't want to see updates.
                    if (installedVersion == null || nextVersion == null)
                    {
                        return 0;
                    }
                    
                    if (alreadyFoundVersion != null)
                    {
                        // if updater was given a new major version to install and a more recent major upgrade is in process, we don't want to show this (unlock and no match have naming conventions that ensures the correct compare)
                        if (installedVersion.Major != alreadyFoundVersion.Major && alreadyFoundVersion.Major == nextVersion.Major)
                        {
                            return 0;
                        }

                        // if updater was given a new version for a major we're already checking about then we return same version
                        if (alreadyFoundVersion.Major == nextVersion.Major && alreadyFoundVersion.Minor == nextVersion.Minor && alreadyFoundVersion.Build == nextVersion.Build)
                        {
                            return 0;
                        }
                    }
                    return 1;
                }
                else if (_checkingForSameMajor)
                {
                    GetUpdateVersionInfo(out installedVersion, out alreadyFoundVersion, out nextVersion);

                    // error cases, such as if value(s) not found in the database and therefore could not make decision, or we don't want to see updates.
                    if (installedVersion != null && alreadyFoundVersion != null && nextVersion != null)
                    {
                        // if updater was given a new major version to install and a more recent major upgrade is in process, we don't want to show this (unlock and no match have naming conventions that ensures the correct compare)
                        if (installedVersion.Major != alreadyFoundVersion.Major && alreadyFoundVersion.Major == nextVersion.Major)
                        {
                            return 1;
                        }
                    }
                    return 0;
                }

                // The list is created before the try, so the finally can dispose any pairs already
                // added even if listing or installing throws partway through.
                _productsToBeChecked = new List<ProductSettingAndUpdate>();
                try
                {
                    GetListOfProjectsToBeUpdated();
                    CheckForUpdatesIfDueAndInstall();
                }
                finally
                {
                    foreach (var p in _productsToBeChecked)
                    {
                        p.settings.Dispose();
                        p.update.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure on any path is written to the event log and reported as exit code 0.
                EventLogHelper.WriteTypeEntry(e, EventLogEntryType.Error);
                return 0;
            }

            // Returns 1 once the update pass completes, even when no product was due.
            return 1;
        }

        /// <summary>
        /// Reads the product's settings, then the next update, then the stored update record for
        /// the name/version from ParseArgs. Each value becomes a Version, or null when it cannot be
        /// parsed; callers treat null as undecidable. Both view models are disposed by nested
        /// finally blocks, even when GetUpdate throws.
        /// </summary>
        private static void GetUpdateVersionInfo(out Version installedVersion, out Version alreadyFoundVersion, out Version nextVersion)
        {
            installedVersion = alreadyFoundVersion = nextVersion = null;

            var setting = new ProductSettingViewModel(new KeyValuePair<string, string>(_productNameToCheck, _productVersionToCheck));
            try
            {
                // The settings must be loaded from file before CheckingState.GetUpdate inspects
                // them.
                setting.ReadFromSettingsFile();

                var update = CheckingState.GetUpdate(setting); // gets next update and will error out if we should not be checking

                // The stored record holds the NextVersion found on an earlier run. It is cleared
                // by DoneWithTodaysRunClearInfoFromWebService, and an empty string here parses to
                // null.
                var storedUpdate = new ProductUpdateViewModel(new KeyValuePair<string, string>(_productNameToCheck, _productVersionToCheck));
                try
                {
                    storedUpdate.ReadFromSettingsFile();

                    // Version.TryParse needs at least major.minor: "2.1.0" gives 2.1.0, while "2"
                    // fails and leaves null.
                    if (!Version.TryParse(_productVersionToCheck, out installedVersion))
                    {
                        installedVersion = null;
                    }
                    if (!Version.TryParse(storedUpdate.NextVersion, out alreadyFoundVersion))
                    {
                        alreadyFoundVersion = null;
                    }
                    if (!Version.TryParse(update.NextVersion, out nextVersion))
                    {
                        nextVersion = null;
                    }
                }
                finally
                {
                    storedUpdate.Dispose();
                }
            }
            finally
            {
                setting.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when Main should go on to a check or an update run. The first argument
        /// is lower-cased, so command names match in any case.
        /// </summary>
        private static bool ParseArgs(IList<string> args)
        {
            if (null == args || 0 == args.Count)
                return false;
            var found = false;
            switch (args[0].ToLower())
            {
                case "checkfornewversion":
                    _checkingForNewVersion = true;
                    // Name and version are taken as the second and third arguments.
                    _productNameToCheck = args[1];
                    _productVersionToCheck = args[2];
                    return true;
                case "checkforsamemajor":
                    _checkingForSameMajor = true;
                    _productNameToCheck = args[1];
                    _productVersionToCheck = args[2];
                    return true;
                case "createlogsource":
                    // ReSharper disable InconsistentNaming
                    const string eventLogName = "Application";    // This is the location where Event Viewer places our event information dependent on the selected Log Name dropdown.
                    // ReSharper restore InconsistentNaming

                    try
                    {
                        if (!EventLog.SourceExists(InternalUpdaterName))
                        {
                            // the first time we do this, we need to create our new Event Log Source
                            EventLog.CreateEventSource(InternalUpdaterName, eventLogName);
                        }
                    }
                    catch (System.Security.SecurityException)
                    {   // If User is not an Administrator then throws an exception EventLogPermission permission to access the event logs on "." (the local computer.
                        return false;
                    }
                    // Leaves found false, so the process exits once the source exists.
                    break;
                // Creates default settings for the named product only if that name/version pair is
                // not yet configured, so a repeated add changes nothing. Either way, the updater's
                // own entry is then ensured.
                case "add":
                    var product = new KeyValuePair<string, string>(args[1], args[2]);
                    if (InternalUpdaterName == product.Key)
                    {
                        AddUpdaterSettingsIfNotConfigured();
                        break;
                    }
                    if (!SettingFileHelper.IsProductConfigured(product))
                    {
                        SettingFileHelper.CreateDefaultSettingsForProduct(product);
                    }
                    AddUpdaterSettingsIfNotConfigured();
                    break;
                // After removing the product, the updater's own entry is removed if it is now the
                // last one configured. Removing the updater itself skips that second step.
                case "remove":
                    var prod = new KeyValuePair<string, string>(args[1], args[2]);

                    if (SettingFileHelper.IsProductConfigured(prod))
                    {
                        SettingFileHelper.RemoveSettingsForProduct(prod);
                    }
                    if (prod.Key != InternalUpdaterName)
                    {
                        RemoveUpdaterSettingsIfLastConfigured();
                    }
                    break;
                case "addtask":
                    return false;
                case "removetask":
                    // Deletes the updater's scheduled task; no update run follows.
                    ScheduledTasks.DeleteScheduledTaskForUpdater();
                    return false;
                case "all":
                    _projectToUpdate = "All";
                    _versionToUpdate = string.Empty;
                    return true;
                case "reseterrors":
                    var prd = new KeyValuePair<string, string>(args[1], args[2]);
                    var update = new ProductUpdateViewModel(prd);
                    try
                    {
                        update.Message = string.Empty;
                        // Clears the error text and marks the product Installed, so the "All" scan
                        // skips it unless it is the updater.
                        update.CurrentStatus = StatusValue.Installed;
                        update.SaveToSettingsFile();
                    }
                    finally
                    {
                        update.Dispose();
                    }
                    // No product is set for the update path, so the run ends here.
                    return false;
                // Treats the first argument as a product name and requires an exact string match
                // of the second against its installed versions. For example, "2.1" does not match
                // an installed "2.1.0".
                default:
                    var allInstalled = SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct(args[0]);
                    foreach (string ver in allInstalled)
                    {
                        if (ver != args[1])
                        {
                            continue;
                        }
                        found = true;
                        break;
                    }
                    break;
            }
            if (!found)
                return false;

            _projectToUpdate = args[0];
            _versionToUpdate = args[1];

            if (args.Count >= 3)
            {
                // Compared ignoring case, so "INSTALL" also forces installation; any other third
                // argument leaves it false.
                _forceInstallOfProduct = String.Compare(args[2], "install", StringComparison.OrdinalIgnoreCase) == 0;
                Logging.Info("Detected install flag with input parameters.");
            }

            return true;
        }

        /// <summary>
        /// The updater is keyed by the running assembly's version, so a different updater version
        /// counts as not yet configured and gets initial settings.
        /// </summary>
        private static void AddUpdaterSettingsIfNotConfigured()
        {
            // ReSharper disable PossibleNullReferenceException
            string updaterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // ReSharper restore PossibleNullReferenceException

            var updaterProduct = new KeyValuePair<string, string>(InternalUpdaterName, updaterVersion);

            if (!SettingFileHelper.IsProductConfigured(updaterProduct))
            {
                SettingFileHelper.CreateInitialSettingsForUpdater();
            }
        }

        /// <summary>
        /// Called after another product's entry has been removed. Example: with product A and the
        /// updater configured, removing A leaves a count of 1, so the updater's entry goes as well.
        /// </summary>
        private static void RemoveUpdaterSettingsIfLastConfigured()
        {
            // ReSharper disable PossibleNullReferenceException
            string updaterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // ReSharper restore PossibleNullReferenceException

            var updaterProduct = new KeyValuePair<string, string>(InternalUpdaterName, updaterVersion);

            if (SettingFileHelper.IsProductConfigured(updaterProduct) && SettingFileHelper.NumberOfConfiguredProducts <= 1)
            {
                SettingFileHelper.RemoveSettingsForProduct(updaterProduct);
            }
        }

        /// <summary>
        /// The message is cleared first, so the "Done" test sees only what this pass of the state
        /// machine set.
        /// </summary>
        private static void CheckForUpdatesIfDueAndInstall()
        {
            foreach (var p in _productsToBeChecked)
            {
                p.update.Message = string.Empty;
                StateManager.IterateThroughTheStates(p.settings, p.update, _forceInstallOfProduct);
                if (p.update.Message == "Done")
                {
                    // A finished run pushes the next check one day ahead; other outcomes leave
                    // NextRun as the state machine set it.
                    p.update.NextRun = DateTime.Now.AddDays(1);
                    DoneWithTodaysRunClearInfoFromWebService(p.update);
                }
            }
        }

        /// <summary>
        /// Clears the values filled from the web service and saves them, so the next run fetches
        /// them fresh. The cleared NextVersion makes later version checks see no already-found
        /// version.
        /// </summary>
        private static void DoneWithTodaysRunClearInfoFromWebService(ProductUpdateViewModel product)
        {
            product.FileHashCode = string.Empty;
            product.NextVersion = string.Empty;
            product.InfoUrl = null;
            product.DownloadUrl = null;
            product.LocalFilePath = string.Empty;
            product.SaveToSettingsFile();
        }

        /// <summary>
        /// For "All", a product is kept only if it is not manual-only, its NextRun has passed, and
        /// its message is not "Installed" (the updater is exempt from the message test). Skipped
        /// pairs are disposed at once; kept pairs belong to the list. For a single product, the
        /// pair is added with none of these checks.
        /// </summary>
        private static void GetListOfProjectsToBeUpdated()
        {
            if (String.Compare(_projectToUpdate, "All", StringComparison.OrdinalIgnoreCase) == 0)
            {
                var products = SettingFileHelper.GetListOfProductsToCheck();

                foreach (DictionaryEntry m in products)
                {
                    var setPair = new KeyValuePair<string, string>(m.Key as string, m.Value as string);
                    var product = new ProductSettingViewModel(setPair);
                    var update = new ProductUpdateViewModel(setPair);
                    if (!product.ManualModeOnly)
                    {
                        // Example: message "Installed" with NextRun yesterday is skipped, unless
                        // it is the updater. A non-"Installed" message with NextRun yesterday is
                        // kept.
                        if ((update.Message != "Installed" || product.ProductName == InternalUpdaterName)  && update.NextRun < DateTime.Now)
                        {
                            _productsToBeChecked.Add(new ProductSettingAndUpdate
                            {
                                settings = product,
                                update = update
                            });
                        }
                        else
                        {
                            Logging.Info(String.Format(CultureInfo.InvariantCulture, "Skipping Product {0} because... ready to install = {1} or already installed = {2} or next run {3} >= now {4}",
                                product.ProductName,
                                update.Message == "Ready To Install" ? "yes" : "no", 
                                update.Message == "Installed" ? "yes" : "no", 
                                update.NextRun.ToString(CultureInfo.InvariantCulture), 
                                DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                            product.Dispose();
                            update.Dispose();
                        }
                    }
                    else
                    {
                        Logging.Info(String.Format(CultureInfo.InvariantCulture, "Skipping product {0} because it is set to manual mode checking only!!", product.ProductName));
                        product.Dispose();
                        update.Dispose();
                    }
                }
            }
            else
            {
                // A product named on the command line is always checked, even in manual-only mode
                // or before its NextRun.
                _productsToBeChecked.Add(new ProductSettingAndUpdate
                {
                    settings = new ProductSettingViewModel(new KeyValuePair<string, string>(_projectToUpdate, _versionToUpdate)),
                    update = new ProductUpdateViewModel(new KeyValuePair<string, string>(_projectToUpdate, _versionToUpdate))
                });
            }
        }
    }
}
