/*
 * Registers the Windows service with the .NET installer framework. The constructor first loads the
 * service name, account and decrypted password, then builds one process installer for the account
 * and one service installer for the name, and adds both to Installers. Any exception during that
 * setup is logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using DalraZoManager;

namespace DalraZo
{
   [RunInstaller(true)]
   public class DalraZoInstaller : System.Configuration.Install.Installer
   {
      private String serviceName;
      private String serviceAccount;
      private String servicePassword;

      public DalraZoInstaller()
      {
         try
         {            
            // Settings errors are only logged inside readSettings. The fields can then stay null,
            // and the ToLower call below throws, which is logged and fails the install.
            readSettings();
            Log.activity("DalraZo Installer : " + serviceName + " , account: " + serviceAccount);
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The account text is lowercased before matching, so "Local Service" and "LOCAL
            // SERVICE" both select the built-in account.
            if(serviceAccount.ToLower().Equals("local service"))
            {
               serviceProcessInstaller.Account =  ServiceAccount.LocalService;
               serviceProcessInstaller.Username = "Local Service";
            }
            else if(serviceAccount.ToLower().Equals("network service"))
            {
               serviceProcessInstaller.Account =  ServiceAccount.NetworkService;
               serviceProcessInstaller.Username = "Network Service";
            }
            else 
            {
               // Any other value, such as a domain user name, runs the service under that user
               // with the configured password.
               serviceProcessInstaller.Account = ServiceAccount.User;
               serviceProcessInstaller.Username = serviceAccount;
            }

            serviceProcessInstaller.Password = servicePassword;

            serviceInstaller.DisplayName = serviceName;
            serviceInstaller.Description = serviceName + " Engine";
            // Automatic start means the service starts with Windows once installed.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = serviceName;
            this.Installers.Add(serviceProcessInstaller);
            this.Installers.Add(serviceInstaller);
         }
         catch(Exception e)
         {
            Log.activity(e.Message);
            // A bare throw keeps the original stack trace and makes the install fail instead of
            // registering a partly configured service.
            throw;
         }
      }
      private void readSettings()
      {
         try
         {
            ServiceSettings serviceSettings = new ServiceSettings();
            serviceSettings.readSettings();
            serviceName = serviceSettings.getServiceName();
            serviceAccount = serviceSettings.getAccount();
            // The password is kept encrypted in the settings and decrypted only here, before it
            // reaches the process installer.
            servicePassword = Encryption.Decrypt(serviceSettings.getEncryptedPassword());
         }
         catch(Exception e)
         {
            Log.activity(e.Message);
         }
      }
   }
}
