namespace ValneRa.Server
{
   using System.Windows;

   using ValneRa.Server;

   using SOLVOFENUpdaterUtilities;


   internal static class UpdateServerFactory
   {
      /// <summary>
      /// Returns the IUpdateServer to use.
      /// </summary>
      public static IUpdateServer GetUpdateServer()
      {
         // Always the web service; MockServer is never returned here, and the UpdateServer setting
         // is not consulted.
         IUpdateServer result = new ObsaDexWebService();
         return result;
      }
   }
}
