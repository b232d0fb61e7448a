/*
 * Reads the update server name from the config file of the executing assembly's file and caches it
 * in a static field. The value has the form assembly!type, which UpdateServerFactory splits to
 * create the server; without a setting the web service type is used.
 */
namespace ValneRa.Server
{
   using System.Configuration;
   using System.Reflection;
   using System.Windows;

   using SOLVOFENUpdaterUtilities;

   internal static class Settings
   {
      private static string _updateServer;
      public static string UpdateServer
      {
         get
         {
            // An empty value is not cached, so the config file is reopened on each access.
            if (string.IsNullOrEmpty(_updateServer))
            {
               var keyValueConfigurationElement = GetSetting("UpdateServer");
               _updateServer = keyValueConfigurationElement == null
                  ? "RennoRex!ValneRa.Server.ObsaDexWebService"
                  : keyValueConfigurationElement.Value;
            }
            return _updateServer;
         }
      }

      private static KeyValueConfigurationElement GetSetting(string name)
      {
         var assembly = Assembly.GetExecutingAssembly();
         var codeBase = assembly.Location;

         var configurationFile = ConfigurationManager.OpenExeConfiguration(codeBase);
         var element = configurationFile.AppSettings.Settings[name];

         Logging.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                   "{0}={1} : {2}", name, element == null ? "Not found" : element.Value, codeBase));

         return element;
      }
   }
}
