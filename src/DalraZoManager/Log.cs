using System;
using System.Globalization;
using System.IO;

namespace DalraZoManager
{
   class Log
   {
      /// <summary>
      /// Appends an entry to data\logs\activityLog.jsd in the folder of this assembly, in the line
      /// format of DalraZo.activityLog, so the installer logs to the service folder under installutil.
      /// Failures are swallowed so that logging never stops an install.
      /// </summary>
      public static void activity(String entry)
      {
         try
         {
            String directory = Path.GetDirectoryName(typeof(Log).Assembly.Location);
            File.AppendAllText(directory + "\\data\\logs\\activityLog.jsd",
               DateTime.Now.ToString("MMM dd, yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "     " + entry + "\n");
         }
         catch(Exception)
         {
         }
      }
   }
}
