/*
 * Runs DalraZoInstaller the way installutil would. Each test writes serviceSettings.jsd into the
 * folder of the assembly that holds DalraZoInstaller, clears the activity log and constructs the
 * installer. It then checks the process and service installers that were built and the log lines
 * that were written. The constructor reads the settings and logs, so the file must be on disk
 * before it runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Xunit;

namespace DalraZo.Tests
{
   /// <summary>
   /// The install job: DalraZoInstaller as installutil creates it, with its settings written beside
   /// DalraZo.exe in the test folder.
   /// </summary>
   public class InstallerTests
   {
      private static readonly String folder = Path.GetDirectoryName(typeof(DalraZoInstaller).Assembly.Location);
      private static readonly String activityLog = Path.Combine(folder, "data", "logs", "activityLog.jsd");

      private static DalraZoInstaller install(String settings)
      {
         Directory.CreateDirectory(Path.Combine(folder, "data", "settings"));
         Directory.CreateDirectory(Path.Combine(folder, "data", "logs"));
         File.WriteAllText(Path.Combine(folder, "data", "settings", "serviceSettings.jsd"), settings);
         // Log.activity appends, so deleting the file leaves only this test's entries. The folders
         // are created first because File.Delete ignores a missing file but throws on a missing
         // folder.
         File.Delete(activityLog);
         return new DalraZoInstaller();
      }

      [Theory]
      [InlineData("Local Service", ServiceAccount.LocalService)]
      [InlineData("network service", ServiceAccount.NetworkService)]
      public void builtInAccountIsInstalledWithTheServiceName(String account, ServiceAccount expected)
      {
         // Account names may hold a space and match regardless of case, so "network service" gives
         // ServiceAccount.NetworkService.
         DalraZoInstaller installer = install("serviceName=DalraZo Test\nserviceAccount=" + account + "\n");

         Assert.Equal(2, installer.Installers.Count);
         ServiceProcessInstaller processInstaller = (ServiceProcessInstaller) installer.Installers[0];
         ServiceInstaller serviceInstaller = (ServiceInstaller) installer.Installers[1];
         Assert.Equal(expected, processInstaller.Account);
         // Built-in accounts have no servicePassword line, and Decrypt returns null for null
         // input.
         Assert.Null(processInstaller.Password);
         Assert.Equal("DalraZo Test", serviceInstaller.ServiceName);
         Assert.Equal("DalraZo Test", serviceInstaller.DisplayName);
         Assert.Equal("DalraZo Test Engine", serviceInstaller.Description);
         Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
         // The log entry keeps the account text exactly as it was written in the settings.
         Assert.Contains("DalraZo Installer : DalraZo Test , account: " + account, File.ReadAllText(activityLog));
      }

      [Fact]
      public void userAccountGetsItsDecryptedPassword()
      {
         // Protects with LocalMachine scope and no entropy, which is what Decrypt undoes. The
         // Base64 text can end in '=' padding, so the stored value must keep everything after the
         // first '='.
         byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret=pass"), null, DataProtectionScope.LocalMachine);
         DalraZoInstaller installer = install("serviceName=DalraZo\nserviceAccount=engine-user\nservicePassword="
            + Convert.ToBase64String(protectedBytes) + "\n");

         ServiceProcessInstaller processInstaller = (ServiceProcessInstaller) installer.Installers[0];
         Assert.Equal(ServiceAccount.User, processInstaller.Account);
         Assert.Equal("engine-user", processInstaller.Username);
         Assert.Equal("s3cret=pass", processInstaller.Password);
      }

      [Fact]
      public void settingsWithoutAccountFailTheInstallAndLogTheError()
      {
         Assert.Throws<NullReferenceException>(() => install("serviceName=DalraZo\n"));

         String log = File.ReadAllText(activityLog);
         // A null account joins as empty text, so the entry ends right after "account: ". The
         // exception message is logged before the exception reaches the caller.
         Assert.Contains("DalraZo Installer : DalraZo , account: \n", log);
         Assert.Contains("Object reference not set to an instance of an object", log);
      }
   }
}
