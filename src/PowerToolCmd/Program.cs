using System;
using System.Windows.Forms;
using System.Collections;
using System.Diagnostics;

namespace PowerToolCmd
{
	class Program
	{
		static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			System.Text.StringBuilder sb= new System.Text.StringBuilder("Unhandled exception(s) in PowerToolCommand:");
			for (Exception ex = (Exception)args.ExceptionObject; ex != null; ex = ex.InnerException)
				sb.AppendFormat("\r\n\r\nType={0}\r\nMessage={1}\r\nStack=\r\n{2}", ex.GetType().FullName, ex.Message, ex.StackTrace);
			Console.WriteLine(sb.ToString());

			// Writing to the event log under this source name can itself throw if the source is
			// not registered or the process lacks rights, so the console copy comes first.
			EventLog.WriteEntry("PowerToolCommand", sb.ToString(), EventLogEntryType.Error);
		}

		/// <summary>
		/// Reading Console.Title throws when the process has no console attached, so a successful
		/// read is the only test used here for an existing console.
		/// </summary>
		private static bool HasConsole() {
            bool has = false;
            try {
                string ignoreMe = Console.Title;
                has = true;
            } catch {
            }
            return has;
		}

		[STAThread]
		static int Main(string[] args)
		{
			// install our unhandled exception handler. this keeps crashes short and catchable at least via event log
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

			PowerTool.GlobalSetting g= PowerTool.GlobalSetting.GetSettings() ;

            // If we have any command line arguments and no console yet,
            // we'll allocate a new console window.
            if ( args.Length > 0 && !HasConsole() )
                PowerTool.Win32.AllocConsole();

			// Parsing must come after AllocConsole so that error and usage text has a console to
			// print to.
			bool parseResult = PowerTool.CmdLineParser.ParseCmd( args ) ;
            if ( HasConsole() )
                Console.Title = "PowerTool v" + PowerTool.PowerToolVersion.Current.ToString() ;

			// On a parse failure the exit code comes from whatever the parser set last, and no
			// device is opened.
			if( parseResult == false )
			{
				Console.Beep();
				Console.WriteLine("Parse parameters error: {0}.", PowerTool.GlobalSetting.GetSettings().exitCode) ;
				Console.WriteLine("Exit Code [{0}]", (int)PowerTool.GlobalSetting.GetSettings().exitCode) ;
				if( !g.noExitWait )
				{
					Console.WriteLine("Please press Enter to exit...");
					Console.ReadLine();
				}
				return (int)g.exitCode ;
			}
			else if(( parseResult == true) && ( PowerTool.GlobalSetting.GetSettings().exitCode == PowerTool.ExitCode.ExitRequested ))
			{
				if( !g.noExitWait )
				{
					Console.WriteLine("Please press Enter to exit...");
					Console.ReadLine();
				}
				return (int)g.exitCode ;
			}

			System.Collections.ArrayList dL = new ArrayList() ;
			PowerTool.Device.Instance().RetrieveDeviceList(ref dL);

			// With no serial given and exactly one device present, that device is chosen; with
			// zero or several devices the serial stays empty and the controller runs without a
			// chosen serial.
			if( string.IsNullOrEmpty(g.serialNumber) && (dL.Count ==1) )
			{
				// Only 1 device exists, so force it to connect to it.
				g.serialNumber = (string)dL[0];
			}
			
			if( !string.IsNullOrEmpty(g.serialNumber) )
			{
				// A requested serial that is not in the enumerated list ends the run with
				// UnableToFindHardware.
				if(!dL.Contains(g.serialNumber))
				{
					g.exitCode = PowerTool.ExitCode.UnableToFindHardware;
					Console.WriteLine("Cannot open device {0}.", g.serialNumber);
					Console.WriteLine("Exit Code [{0}]",(int)g.exitCode);
					if( !g.noExitWait )
					{
						Console.WriteLine("Please press Enter to exit...");
						Console.ReadLine();
					}
					return (int)g.exitCode;
				}
			}

			PowerTool.Controller controller = PowerTool.Controller.Instance();
			controller.RunAtConsole();

			PowerTool.Win32.FreeConsole();

			return (int)g.exitCode;
		}
	}
}
