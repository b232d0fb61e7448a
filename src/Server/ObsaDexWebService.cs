/*
 * Asks a remote SOAP update service whether a newer version of a product exists and returns the
 * answer as UpdateData. GetUpdates first checks that a network interface is up. It then builds a
 * proxy through CreateWebServiceInstance, logs the request fields, calls CheckForUpdates and logs
 * the reply. Any failure during the call is written to the event log and rethrown as
 * UpdateException, so callers handle one exception type. A null reply from the service becomes a
 * null result, not an empty object.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Web.Services.Protocols;
using SOLVOFENUpdaterUtilities;
namespace ValneRa.Server
{
    using System.Configuration;

    // This is not the cleanest, the implementation of the interface happens off of a partial class.
    // We do not want to make our partial class implement the interface becuase it is a generated
    // class and regenerating it would kill our changes.
    #pragma warning disable 1591
    internal class ObsaDexWebService : IUpdateServer
    {
        public UpdateData GetUpdates(
            ProductSettingViewModel psvm, Version os, Version dotNet)
        {
            // This only tells whether some interface is connected, not whether the service can be
            // reached. Because this check runs before the try, a missing network is logged as a
            // warning but never reaches the event log.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logging.Warning(string.Format(
                    CultureInfo.InvariantCulture, "Internet Access Not Present"));
                throw new UpdateException("Internet Access Not Present");
            }

            ValneRa.obsadex.tscupdater.webservice.UpdateInformation info;
            try
            {
                // The proxy is disposed when this block ends, but info is a plain object and stays
                // usable after it.
                using (var service = CreateWebServiceInstance())
                {
                    Logging.Info("CheckingState: CheckForUpdates:");
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "ProductName = {0}", psvm.ProductName));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "CurrentVersion = {0}", psvm.CurrentVersion));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "LanguageKey = {0}", psvm.LanguageKey));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "KeyType = {0}", psvm.KeyType));
                    // The log only shows whether a key is present, so the key's value never lands
                    // in it.
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "ActivationKey = {0}",
                        string.IsNullOrEmpty(psvm.ActivationKey) ? "none" : "<hidden>"));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "osValue = {0}", os));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "Bitness = {0}", psvm.Bitness));
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture, "KeyVersion = {0}", psvm.KeyVersion));

                    // Taken from the running operating system, separately from psvm.Bitness, which
                    // is passed on as given.
                    var osBitness = Environment.Is64BitOperatingSystem?"64":"32";
                    info = service.CheckForUpdates(
                        psvm.ProductName,
                        psvm.CurrentVersion,
                        psvm.LanguageKey,
                        psvm.KeyType,
                        psvm.ActivationKey,
                        os.ToString(),
                        dotNet.ToString(),
                        "x86",
                        psvm.Bitness,
                        osBitness,
                        psvm.KeyVersion);

                    // Tells no reply at all ("no-reply" in every slot) apart from a reply with
                    // empty fields. For example, a reply with only NextVersion 1.2 set logs
                    // "1.2;null;null;null".
                    Logging.Info(string.Format(
                        CultureInfo.InvariantCulture,
                        "Response: {0};{1};{2};{3}",
                        info == null ? "no-reply" : string.IsNullOrEmpty(info.NextVersion) ? "null" : info.NextVersion,
                        info == null ? "no-reply" : string.IsNullOrEmpty(info.DownloadLink) ? "null" : info.DownloadLink,
                        info == null ? "no-reply" : string.IsNullOrEmpty(info.InfoLink) ? "null" : info.InfoLink,
                        info == null ? "no-reply" : string.IsNullOrEmpty(info.FileHashCode) ? "null" : info.FileHashCode));
                }

            }
            catch (System.Net.WebException e)
            {
                // All three catches do the same thing, and the new exception carries only the
                // message text.
                EventLogHelper.WriteTypeEntry(e, EventLogEntryType.Warning);
                throw new UpdateException(e.Message);
            }
            catch (SoapException e)
            {
                EventLogHelper.WriteTypeEntry(e, EventLogEntryType.Warning);
                throw new UpdateException(e.Message);
            }
            catch (Exception e)
            {
                EventLogHelper.WriteTypeEntry(e, EventLogEntryType.Warning);
                throw new UpdateException(e.Message);
            }

            // A null result means the service answered with nothing. Otherwise the fields are
            // copied one to one, empty strings included.
            return info == null ? null : new UpdateData {
                DownloadLink = info.DownloadLink,
                FileHashCode = info.FileHashCode,
                InfoLink = info.InfoLink,
                NextVersion = info.NextVersion
                };
        }

        private static ValneRa.obsadex.tscupdater.webservice.SolvofenUpdaterWebService CreateWebServiceInstance()
        {
            // An appSettings entry named tscupdater_webservice wins; without it the built-in
            // address is used.
            var url = ConfigurationManager.AppSettings["tscupdater_webservice"] ??
                      "https://updater-stage.example/update_deploy/Updates.asmx";

            // The constructor first sets Url from application settings. The assignment below
            // replaces it through the proxy's Url setter. That setter turns default credentials
            // off when moving from a localhost URL on port 1024 or higher to a non-local one,
            // unless they were set explicitly.
            var service = new ValneRa.obsadex.tscupdater.webservice.SolvofenUpdaterWebService();
            service.Url = url;
            // 100 seconds, the protocol's own default: a server that never answers ends the call
            // with a WebException instead of holding it.
            service.Timeout = 100000;
            return service;
        }
    }
    #pragma warning restore 1591
}
