using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Globalization;
using DalraZoManager;

/**
 * This code will run as a windows service for Fennovan Server Services.
 */


namespace DalraZo
{
   class DalraZo : ServiceBase
   {
      private Process process= null;
      private String serviceNameKey = "serviceName";
      private String serviceName= null;      
		private System.Timers.Timer timer= null;
		private int cyclesFailed = 0;

      /* DEFAULTS */
		private String monitorTime					= "24";
		private String monitorRestartCycles       = "1";
		private String monitorEmailNotification   = "";

		/* VARIABLE NAMES FOR LOADED PROPERTIES */
		private String monitorTimeKey					=	"monitorTime";
		private String monitorRestartCyclesKey       =	"monitorRestartCycles";
		private String monitorEmailNotificationKey   =	"monitorEmailNotification";

      /*---------*/


		/// <summary>
		/// Public Constructor for DalraZo.
		/// - Put all of your Initialization code here.
		/// </summary>
       public DalraZo() 
       {
          this.CanHandlePowerEvent = true;
          this.CanHandleSessionChangeEvent = true;
          this.CanShutdown = true;
          this.CanStop = true;

          if(!ReadSettings())
          {
             EventLog.WriteEntry("Application", "ERROR:  Failed to read settings file", EventLogEntryType.Error);
             return;
          }

          this.ServiceName= serviceName;
          
          
       }

		/// <summary>
		/// The Main Thread: This is where your Service is Run.
		/// </summary>
		static void Main()
		{
			try
			{
             Run(new DalraZo());			   
			}
			catch(Exception e)
			{
            activityLog("Service Modulule Error: Main : " + e.ToString());
				EventLog.WriteEntry("Application", e.ToString(), EventLogEntryType.Error);
			}
        }

      /// <summary>
      /// Dispose of objects that need it here.
      /// </summary>
      /// <param name="disposing">Whether or not disposing is going on.</param>
      protected override void Dispose( bool disposing )
      {
         base.Dispose( disposing );
      }

		/// <summary>
		/// OnStart: Put startup code here
		///  - Start threads, get inital data, etc.
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args)
        {
           base.OnStart(args);

			try
			{
				// A shutdown message goes out before launching, so an engine left running from an
				// earlier start is asked to exit first. If no engine is listening, the call only
				// logs and returns false, and startup carries on.
				sendEngineServerMsg("NTSERVICE^SHUTDOWN_ENGINE");
				// This gives the old engine three seconds to release its port and files before the
				// new one starts.
				Thread.Sleep(3000);
            String directory = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
            Directory.SetCurrentDirectory(directory);
			   
			   // The engine's earlier Process object, from before a monitor restart, is released.
			   if(process != null)
			   {
			      process.Dispose();
			   }
			   process= new Process();
			   process.StartInfo.WorkingDirectory = directory;
			   // The engine runs on the Java runtime bundled under the service's own folder, not
			   // on any runtime found on the PATH.
			   process.StartInfo.FileName = directory + "\\jre\\bin\\javaw.exe";
				process.StartInfo.Arguments = getArguments();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;


				process.Start();
				
				// The failure count is reset on every start, including the restart triggered from
				// the monitor.
				cyclesFailed = 0;				
				// The setting is taken as hours. The default "24" gives 24*60*60*1000 = 86,400,000
				// ms between checks. A non-numeric value throws here, and the timer is then never
				// created.
				double hours = Convert.ToDouble(monitorTime);
				// A value of zero or below makes the Timer constructor throw, which the general
				// catch below logs.
				timer = new System.Timers.Timer(hours*60*60*1000);
				timer.AutoReset = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();
			}
			catch(ObjectDisposedException e)
			{
            activityLog("Service Modulule Error: OnStart : " + e.ToString());
			}
			catch(InvalidOperationException e)
			{
            activityLog("Service Modulule Error: OnStart : " + e.ToString());
			}
			catch (Win32Exception e)
			{
             activityLog("Service Modulule Error: OnStart : " + e.ToString());
         }
         catch (Exception e)
         {
             activityLog("Service Modulule Error: OnStart : " + e.ToString());
         }
        }

      private String getArguments()
      {
         // The classpath is made of entries relative to the working directory: the current
         // directory, "help", and every jar file name found directly in the service folder.
         String arguments = "-cp .;help";
         String directory = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
         Directory.SetCurrentDirectory(directory);
         // Only the top folder is searched. Jars in subfolders are not put on the classpath.
         String [] files = Directory.GetFiles(directory, "*.jar");
         for(int i=0; i<files.Length; i++)
         {
            arguments += ";" + Path.GetFileName(files[i]);
         }
         arguments += " com.fennovan.engine.Engine";
            return arguments;
         }

		private void timer_Elapsed(Object sender, ElapsedEventArgs e)//for monitoring
		{
         String directory = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
         String logPath   = directory + "\\data\\logs\\activityLog.jsd";
           
         // This is the same hours setting expressed in minutes, so the log counts as stale once it
         // is one full check interval old. With "24", that means 1440 minutes.
         double intervalInMinutes = (Convert.ToDouble(monitorTime)*60);
			// If the log file does not exist, this returns a 1601 date. The span is then huge, and
			// the check counts as failed.
			DateTime logTime = File.GetLastWriteTime(logPath);
         TimeSpan span = new TimeSpan(DateTime.Now.Ticks - logTime.Ticks);
         if (span.TotalMinutes >= intervalInMinutes)
				{
					cyclesFailed++;
					short maxCyclesFailed = Convert.ToInt16(monitorRestartCycles);					
					// A restart happens only after this many consecutive stale checks. Any fresh
					// check resets the count to zero.
					if(cyclesFailed >= maxCyclesFailed)
					{						
						debugLog("DalraZo Monitor: Activity Log was not updated.  Restarting Engine.");
						
						debugLog("DalraZo Monitor: Stopping engine.");
						try
						{
							// If the engine has already exited, Kill throws
							// InvalidOperationException, which is logged, and the restart goes on.
							process.Kill();
						}
						catch (Win32Exception exception)
						{							
                     debugLog("DalraZo Monitor: " + exception.Message);
						}
						catch (InvalidOperationException exception)
						{
                     debugLog("DalraZo Monitor: " + exception.Message);
						}
                  // The timer is stopped before the restart, because OnStart creates a new timer.
                  // Leaving this one running would give two monitors.
                  timer.Stop();

                  // This waits fifteen seconds for the killed engine to release its resources
                  // before relaunching.
                  Thread.Sleep(15 * 1000);

						debugLog("DalraZo Monitor: Restarting service.");
						// The relaunch reuses the full start path, so it also sends the shutdown
						// message and waits three more seconds.
						OnStart(new string[0]);//restart the service
					}
				}
				else
				{
					debugLog("DalraZo Monitor: Activity Log was last updated at " + logTime.ToLongTimeString());
					cyclesFailed = 0;
				}
		}

      /// <summary>
      /// OnStop: Put your stop code here - stop threads, stop timers, etc.
      /// </summary>
      protected override void OnStop()
      {
         base.OnStop();
			try
			{
                // The engine is asked to exit over its socket rather than being killed. The
                // Process handle is left as is.
                sendEngineServerMsg("NTSERVICE^SHUTDOWN_ENGINE");
				timer.Stop();
			}
			catch(Exception e)
			{
            activityLog("Service Modulule Error: OnStop : " + e.ToString());
			}
      }

      /// <summary>
      /// OnShutdown(): Called when the System is shutting down
      /// - Put code here when you need special handling of code that should be run before the system
      /// shuts down.
      /// </summary>
      protected override void OnShutdown()
      {         
         // A system shutdown goes through the same graceful stop as a normal service stop.
         OnStop();
      }

      /// <summary>
      /// OnCustomCommand: If you need to send a command to your service without the need for
      ///   Remoting or Sockets, use this method.
      ///
      /// </summary>
      /// <param name="command">Custom Command Id</param>
      protected override void OnCustomCommand(int command)
      {
         base.OnCustomCommand( command );
      }

      /// <summary>
      /// OnPowerEvent: Useful for detecting power status changes, such as going into Suspend mode or
      ///  Low Battery for laptops.
      /// </summary>
      /// <param name="powerStatus">The Power Broadcast Status (BatteryLow, Suspend, etc.)</param>
      protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
      {
         return base.OnPowerEvent(powerStatus);
      }

      /// <summary>
      /// OnSessionChange(): To handle a change event from a Terminal Server session.
      ///  Useful if you need to determine when a user logs in remotely or logs off,
      ///  or when someone logs into the console.
      /// </summary>
      /// <param name="changeDescription">The Session Change Event that occured.</param>
      protected override void OnSessionChange(SessionChangeDescription changeDescription)
      {      
         base.OnSessionChange(changeDescription);
      }


		/**
		 * This method will read the serviceSettings.jsd file for setting values and load them into the service
		 * software for use.
		 */
		private bool ReadSettings()
		{
			// This locks on the service instance so settings are never loaded twice at the same
			// time.
			lock(this)
			{
				try
				{
               String filePath    = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName + "\\data\\settings\\serviceSettings.jsd";
               NameValueCollection properties = loadProperties(filePath, null);
               if(properties == null)
               {
                  activityLog("Service Modulule Error: Cannot read service settings file");
                  return false;
               }
               // A missing key falls back to a default.
               serviceName     = (properties[serviceNameKey] == null)     ? "" : properties[serviceNameKey];
					monitorTime						= (properties[monitorTimeKey] == null)					 ? "24" : properties[monitorTimeKey];
					monitorRestartCycles       = (properties[monitorRestartCyclesKey] == null)       ? "1" : properties[monitorRestartCyclesKey];
					monitorEmailNotification   = (properties[monitorEmailNotificationKey] == null)	 ? "" : properties[monitorEmailNotificationKey];
					
					activityLog("Service name = " + serviceName + ", monitor time = "
		   			+ monitorTime + ", monitor restart cycles = "
		   			+ monitorRestartCycles + ", monitoring email notification = "
		   			+ monitorEmailNotification);
					
					return true;
				}
				catch(Exception e)
				{
					activityLog("Service Modulule Error: ReadSettings : " + e.ToString());
					return false;
				}
			}
		}


        /// <summary>
		/// This method loads a file with a set of key value pairs separated by a '=' sign, one line for each set, into a
		/// NameValueCollection. If the file does not exist it is created empty. It will return null if any exceptions occur,
		/// otherwise the method will return all of the properties in the file.
		/// </summary>
		/// <param name="filePath">the absolute path to the file containing the properties needed.</param>
		/// <returns>The file properties in a NameValueCollection.</returns>
		internal static NameValueCollection loadProperties( String filePath, NameValueCollection defaults)
		{
			NameValueCollection properties = null;

			try
			{
				// This collection is replaced a few lines below, so defaults passed in never reach
				// the result.
				if(defaults==null)
					properties = new NameValueCollection();
				else
					properties = new NameValueCollection(defaults);

				FileInfo fileInfo = new FileInfo(filePath);
		  		if (!File.Exists(fileInfo.FullName))
					fileInfo.Create().Close();

				properties = new NameValueCollection();
				FileStream fileStream      = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
				StreamReader streamReader  = new StreamReader(fileStream);
				String line;
				while((line = streamReader.ReadLine()) != null)
				{
					// Only the first '=' splits a line, so values may contain '='. Lines without
					// '=' are skipped.
					int equalsSignIndex = line.IndexOf("=");
					if(equalsSignIndex != -1)
					{
                  String name  = line.Substring(0, equalsSignIndex);
                  name = name.Trim();                  
						String value = line.Substring(equalsSignIndex+1);
						// Only leading whitespace is cut from the value, so trailing spaces stay
						// in it.
						value = value.TrimStart();
						// Add keeps duplicate keys, and the indexer then returns all their values
						// joined with commas.
						properties.Add(name, value);
					}
				}
				streamReader.Close();
				fileStream.Close();

				return properties;
			}
			catch(Exception e)
			{
            activityLog("Service Modulule Error: loadProperties : " + e.ToString());
				return null;
			}
		}    


		/**
		 * This method will get the ENGINE_PORT value from the engineSettings.jsd file.
		 * If the file cannot be read, then a value of 0 is returned.
		 */
		private static int getEnginePort()
		{
         try 
			{
            String directory  = Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName;
            String filePath   = directory + "\\engineSettings.jsd";
            NameValueCollection properties = loadProperties(filePath, null);
				if(properties == null)
				{
					return 0;
				}
				else
				{
					// A missing key gives 0, which callers treat as "port unknown".
					String str = (properties["ENGINE_PORT"] == null) ? "0" : properties["ENGINE_PORT"];
					// A non-numeric port throws here and is reported as 0.
					return int.Parse(str);
				}
			}
			catch(Exception e)
			{
            activityLog("Service Modulule Error: getEnginePort() : " + e.ToString());
				return 0;
			}
		}



/**
 * This will send a message to the engine server, typically used to shutdown the engine server.
 */
		public static bool sendEngineServerMsg(String msg )
		{
			TcpClient tcpClient= null;
			try
			{
				int engineServerPortNo = getEnginePort();
				// Zero is the sentinel for any failure to read the port, so no connection is
				// tried.
				if(engineServerPortNo == 0)
				{
					EventLog.WriteEntry("Application", "DalraZo: could not read engine port value.", EventLogEntryType.Error);
					activityLog("DalraZo: could not read engine port value.");
					return false;
				}
				//--------------------
				// create connection
				//--------------------
				tcpClient= new TcpClient("localhost", engineServerPortNo);
				NetworkStream networkStream = tcpClient.GetStream();
				if (networkStream.CanWrite)
				{
					// The message is sent as raw UTF-8 bytes, with no terminator or length prefix,
					// and the socket is closed right after.
					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(msg);
					networkStream.Write(bytes, 0, bytes.Length);
					tcpClient.Close();
					networkStream.Close();
					return true;
				}
				else
				{
					EventLog.WriteEntry("Application", "DalraZo: Could not send Shutdown message to Engine.  Engine may already be stopped or is not responding.", EventLogEntryType.Error);
               activityLog("DalraZo: Could not send Shutdown message to Engine.  Engine may already be stopped or is not responding.");
				}

				tcpClient.Close();
				networkStream.Close();
				return false;        
			}
			catch (Exception)
			{
				if(tcpClient != null)
				{
					tcpClient.Close();
				}
				activityLog("Service Modulule: Checking Engine for response....   No response obtained, indicating that Engine is not running.");
				return false;
			}
		}


      /**
       * Write an entry to activityLog.jsd.
       */
      public static void activityLog(string entry) 
      {
         try
         {        
            // Each entry opens and closes the file in append mode. Failures are swallowed so that
            // logging never stops the service.
            FileStream fileStream = new FileStream(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName + "\\data\\logs\\activityLog.jsd", FileMode.Append);
            StreamWriter streamWriter = new StreamWriter(fileStream);		
            // The invariant culture keeps the timestamp format the same on any system locale.
            entry = DateTime.Now.ToString("MMM dd, yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "     " + entry + "\n";
            streamWriter.Write(entry);
            streamWriter.Close();
            fileStream.Close();
         }
         catch(Exception)
         {            
         }        		
      }


      /**
       * Write an entry to debugLog.jsd.
       */
      public static void debugLog(string entry) 
      {
         try
         {        
            FileStream fileStream = new FileStream(Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName + "\\data\\logs\\debugLog.jsd", FileMode.Append);
            StreamWriter streamWriter = new StreamWriter(fileStream);		
            entry = DateTime.Now.ToString("MMM dd, yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + "     " + entry + "\n";
            streamWriter.Write(entry);
            streamWriter.Close();
            fileStream.Close();
         }
         catch(Exception)
         {            
         }        		
      }
      	}
    }
