using System;
using System.Collections.Specialized;
using System.IO;

namespace DalraZoManager
{
   /// <summary>
   /// The installer's view of data\settings\serviceSettings.jsd. The file is found from the folder of
   /// this assembly, since under installutil the entry assembly is installutil.exe. A missing key gives null.
   /// </summary>
   class ServiceSettings
   {
      private NameValueCollection properties;

      public void readSettings()
      {
         String directory = Path.GetDirectoryName(typeof(ServiceSettings).Assembly.Location);
         properties = DalraZo.DalraZo.loadProperties(directory + "\\data\\settings\\serviceSettings.jsd", null);
      }

      public String getServiceName()
      {
         return properties["serviceName"];
      }

      public String getAccount()
      {
         return properties["serviceAccount"];
      }

      public String getEncryptedPassword()
      {
         return properties["servicePassword"];
      }
   }
}
