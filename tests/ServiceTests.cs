/*
 * Runs the built DalraZo.exe under mono-service in a fresh temporary folder for each test and
 * checks its behaviour through the log files it writes. ServiceFolder picks a free loopback port,
 * writes the service and engine settings and two empty jars, copies the jre folder and starts the
 * service with a lock file that holds its process id. waitFor polls a log until a text has
 * appeared often enough, and Dispose stops what is left and deletes the folder. The tests reach
 * the engine only through its log lines and its TCP port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DalraZo.Tests
{
   /// <summary>
   /// A temporary service folder with the built DalraZo.exe, its settings, two jars and the engine
   /// stand-in, run by mono-service and stopped with SIGTERM as the README does it.
   /// </summary>
   class ServiceFolder : IDisposable
   {
      public readonly String directory = Path.Combine(Path.GetTempPath(), "DalraZo-" + Guid.NewGuid());
      public readonly int port;
      private readonly String lockFile;

      public ServiceFolder(String serviceSettings, String enginePort, String engineLogSeconds)
      {
         String testFolder = Path.GetDirectoryName(typeof(ServiceFolder).Assembly.Location);
         // Binding to port 0 lets the system choose a free port. It is released at once and handed
         // to the engine through ENGINE_PORT, and the tests later connect to it.
         TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         port = ((IPEndPoint) listener.LocalEndpoint).Port;
         listener.Stop();
         lockFile = Path.Combine(directory, "service.lock");
         Directory.CreateDirectory(Path.Combine(directory, "data", "settings"));
         Directory.CreateDirectory(Path.Combine(directory, "data", "logs"));
         File.Copy(Path.Combine(testFolder, "DalraZo.exe"), Path.Combine(directory, "DalraZo.exe"));
         run("cp", "-r " + Path.Combine(testFolder, "..", "..", "..", "..", "stubs", "jre") + " " + directory, null);
         File.WriteAllText(Path.Combine(directory, "data", "settings", "serviceSettings.jsd"), serviceSettings);
         // With no explicit value the free port is written, e.g. "ENGINE_PORT=40123". Any given
         // text, even "not-a-port", is written unchanged.
         File.WriteAllText(Path.Combine(directory, "engineSettings.jsd"), "ENGINE_PORT=" + (enginePort ?? port.ToString()) + "\n");
         File.WriteAllText(Path.Combine(directory, "first.jar"), "");
         File.WriteAllText(Path.Combine(directory, "second.jar"), "");
         // The -l: option makes mono-service write its process id to the lock file, which stop
         // reads later.
         run("mono-service", "-l:" + lockFile + " DalraZo.exe", engineLogSeconds);
      }

      private void run(String program, String arguments, String engineLogSeconds)
      {
         ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
         startInfo.UseShellExecute = false;
         startInfo.WorkingDirectory = directory;
         // MONO_IOMAP=all lets Mono resolve backslash paths such as data\logs\activityLog.jsd to
         // the Linux folders.
         startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
         // Every command gets this variable, set to "0" unless a value is passed in.
         startInfo.EnvironmentVariables["ENGINE_STUB_LOG_SECONDS"] = engineLogSeconds ?? "0";
         Process.Start(startInfo).WaitForExit();
      }

      /// <summary>Waits until the log holds the text the given number of times, and returns the log.</summary>
      public String waitFor(String log, String text, int count = 1, int seconds = 20)
      {
         String path = Path.Combine(directory, "data", "logs", log);
         String content = "";
         // Reads the log every 250 ms until the deadline, and a missing file counts as empty.
         for(DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(250))
         {
            content = File.Exists(path) ? File.ReadAllText(path) : "";
            // Splitting on the text gives one more piece than there are matches. For example, two
            // matches give three pieces, which passes for a count of 2.
            if(content.Split(new String[] { text }, StringSplitOptions.None).Length > count)
            {
               return content;
            }
         }
         // Assert.Fail throws with the last log content attached, so the return below is never
         // reached.
         Assert.Fail(log + " has not got " + count + " x '" + text + "':\n" + content);
         return content;
      }

      public void stop()
      {
         // kill without a signal option sends SIGTERM to the process id read from the lock file.
         run("kill", File.ReadAllText(lockFile).Trim(), null);
      }

      public void Dispose()
      {
         // Stop is sent only while the lock file still exists. After a pause, pkill -f ends any
         // process whose command line holds the folder path, so nothing is left running there when
         // the folder is deleted.
         if(File.Exists(lockFile))
         {
            stop();
         }
         Thread.Sleep(1000);
         run("pkill", "-f " + directory, null);
         Directory.Delete(directory, true);
      }
   }

   public class ServiceTests
   {
      /// <summary>
      /// This is the prefix of the activity log line written on each engine start. Counting it
      /// tells a restart apart from the first start.
      /// </summary>
      private const String engineStart = "Engine stand-in started: ";

      [Fact]
      public void startLaunchesTheEngineAndStopShutsItDown()
      {
         using(ServiceFolder service = new ServiceFolder("serviceName=DalraZo Test\n", null, null))
         {
            String log = service.waitFor("activityLog.jsd", engineStart);
            // With only serviceName set, the logged defaults are a monitor time of 24 and one
            // restart cycle.
            Assert.Contains("Service name = DalraZo Test, monitor time = 24, monitor restart cycles = 1", log);
            // Either jar order is accepted, because the test does not fix the order in which the
            // jars are listed.
            Assert.Matches(engineStart + @"-cp \.;help;(first\.jar;second\.jar|second\.jar;first\.jar) com\.fennovan\.engine\.Engine\n", log);

            service.stop();
            service.waitFor("activityLog.jsd", "NTSERVICE^SHUTDOWN_ENGINE received, shutting down");
            Thread.Sleep(500);
            // After shutdown nothing listens on the engine port any more, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", service.port));
         }
      }

      [Fact]
      public void monitorRestartsAHungEngine()
      {
         // A monitor time of 0.001 makes the check come almost at once. With log seconds left at
         // "0", the monitor finds the activity log not updated and restarts the engine, which
         // gives a second start line within 40 seconds.
         using(ServiceFolder service = new ServiceFolder("serviceName=DalraZo\nmonitorTime=0.001\nmonitorRestartCycles=1\n", null, null))
         {
            service.waitFor("activityLog.jsd", engineStart, 2, 40);
            String log = service.waitFor("debugLog.jsd", "DalraZo Monitor: Restarting service.");
            Assert.Contains("DalraZo Monitor: Activity Log was not updated.  Restarting Engine.", log);
            Assert.Contains("DalraZo Monitor: Stopping engine.", log);
         }
      }

      [Fact]
      public void monitorLogsAFreshActivityLogThenRestartsAnEngineThatHasExited()
      {
         // Passing "1" lets the monitor first report a recently updated activity log. The shutdown
         // message then sent to the engine port makes the engine exit, and the monitor reports
         // that and restarts it.
         using(ServiceFolder service = new ServiceFolder("serviceName=DalraZo\nmonitorTime=0.001\nmonitorRestartCycles=1\n", null, "1"))
         {
            service.waitFor("debugLog.jsd", "DalraZo Monitor: Activity Log was last updated at ");
            using(TcpClient client = new TcpClient("localhost", service.port))
            {
               byte[] message = Encoding.UTF8.GetBytes("NTSERVICE^SHUTDOWN_ENGINE");
               client.GetStream().Write(message, 0, message.Length);
            }
            service.waitFor("activityLog.jsd", engineStart, 2, 40);
            String log = service.waitFor("debugLog.jsd", "DalraZo Monitor: Restarting service.");
            Assert.Contains("has exited", log);
         }
      }

      [Fact]
      public void nonNumericEnginePortIsLoggedAndTheEngineStillStarts()
      {
         // The port text cannot be parsed, and the service logs that but still starts the engine.
         using(ServiceFolder service = new ServiceFolder("serviceName=DalraZo\n", "not-a-port", null))
         {
            String log = service.waitFor("activityLog.jsd", engineStart);
            Assert.Contains("DalraZo: could not read engine port value.", log);
         }
      }
   }
}
