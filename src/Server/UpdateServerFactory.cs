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
         // The UpdateServer setting names the server as "assembly!type", by default the web
         // service; RennoRex!ValneRa.Server.MockServer reads a local file instead.
         var name = Settings.UpdateServer.Split('!');
         return (IUpdateServer)System.Activator.CreateInstance(name[0], name[1]).Unwrap();
      }
   }
}
