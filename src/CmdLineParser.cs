/*
 * Turns the program's arguments into fields of the shared GlobalSetting object, and reports
 * through the return value and g.exitCode whether the run may go on. ParseCmd walks the arguments
 * once and matches each against a chain of switch prefixes. For every switch it accepts, it stores
 * the value in the settings and ORs a bit into a local mask; most errors print a banner, set
 * passed to false and stop the loop. After the loop it checks switch combinations against that
 * mask. ShowExitCodes and Usage only print text, while ParseCaptureMask and ParseCaptureField
 * convert between the power, current and voltage selections and a capture bit mask.
 */
using System;
using System.IO;
using System.Globalization;

namespace PowerTool
{
	internal static class CmdLineParser
	{
		/// <summary>
		/// Returns false when an argument or a combination of switches is rejected, leaving the
		/// reason in g.exitCode. It returns true with exitCode ExitRequested after /EXITCODES or
		/// help, which Main treats as a request to stop. An empty args array skips the loop and
		/// then fails the post-loop checks with TriggerCodeAnalysisError, because no trigger bit is
		/// set.
		/// </summary>
		public static bool ParseCmd(string[] args)
		{
			// Parse the command line to see if we need to read in a capture file
			// and to find out if we should auto-save what's acquired

			long flagRunMode	  = 0x0001 ;
			long flagTrigger	  = 0x0002 ;
			long flagTestMin	  = 0x0004 ;
			long flagTestMax	  = 0x0008 ;
			long flagLoadFile	  = 0x0010 ;
			long flagSaveFile	  = 0x0020 ;
			long flagSampling	  = 0x0040 ;
			long flagCaptureMask  = 0x0080 ;
			long flagNoPowerBox	  = 0x0100 ;
			long flagSerial		  = 0x0200 ;
			long flagKeepPower	  = 0x0400 ;
			long flagVout		  = 0x0800 ;
			long flagTempDir	  = 0x1000 ;
			long flagExitCode	  = 0x2000 ;			// Not used.

			// Each switch that parses cleanly ORs its bit in here, and the checks after the loop
			// test combinations of these bits rather than the settings themselves.
			long flagParam		  = 0 ;

			bool passed = true;
			GlobalSetting g = GlobalSetting.GetSettings();

			// Default to non-GUI run
			g.runMode = RunMode.NoGUI;
			// This bit is set before any argument is read, so the post-loop checks treat every run
			// as NoGUI. /TRIGGER and /SAVEFILE are then required unless the load-file, power-test
			// and NOHARDWARE combination exempts them.
			flagParam |= flagRunMode;
			g.startWithVout = true;

            if (args.Length > 0)
            {
                // bCmdLine marks that at least one argument was given; the defaults above are set
                // either way.
                g.bCmdLine = true;
            }

			// possible flags include:
			// /NOGUI
			// /TRIGGER=CODE
			// /TESTMINPOWER='n'
			// /TESTMAXPOWER='n'
			// /LOADFILE='name'
			// /SAVEFILE='name'
			// /SAMPLING='n'
			// /CAPTUREDATAMASK='n'
			// /NOHARDWARE
			// /SERIAL=XXXX
			// /ISTART
			for( int i=0; i<args.Length ; ++i )
			{
				// Switch names are matched on the upper-cased copy, but values are taken from the
				// original argument so file names, trigger codes and serials keep their case. An
				// empty argument goes on as a file name.
				string arg= args[i].ToUpperInvariant();

                // If first char of argument isn't '/' or '-', assume it's a filename, so
                // prepend LOADFILE= to make argument more easily parsable in following code.
                if (arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    // Only the first character is removed, so "--NOGUI" becomes "-NOGUI", matches
                    // no switch and ends in the final else as a file lookup that fails.
                    arg = arg.Remove(0, 1);
                }
                else
                {
                    // A bare argument becomes LOADFILE=NAME, so it goes through the load-file
                    // branch, not the final else, and its value is the whole raw argument.
                    arg = "LOADFILE=" + arg;
                }

				// Each test is a prefix test on the stripped, upper-cased name, so /nogui, -NoGui
				// and /NOGUIX all select this branch; only the help names further down use exact
				// matches.
				if( arg.StartsWith( "NOGUI")  == true) 
				{
					g.runMode = RunMode.NoGUI;	
					flagParam |= flagRunMode;
				}
				else if( arg.StartsWith( "ISTART")  == true) 
				{
                    g.immediateStart = true;
				}
				else if (arg.StartsWith("NOEXITWAIT") == true)
				{
					g.noExitWait = true;
				}
                else if (arg.StartsWith("USBPASSTHROUGH=") == true || arg.StartsWith("USB=") == true)
                {
                    // The value is everything after the first '=' in the raw argument and is
                    // compared case-insensitively, so /usb=sync selects Sync.
                    string onOff = args[i].Substring(args[i].IndexOf('=') + 1);
                    switch (onOff.ToUpper())
                    {
                        case "AUTO":
                            g.cmdPassthroughMode = UsbPassthroughMode.Auto;
                            break;

                        case "ON":
                            g.cmdPassthroughMode = UsbPassthroughMode.On;
                            break;

                        case "OFF":
                            g.cmdPassthroughMode = UsbPassthroughMode.Off;
                            break;

                        case "TRIGGER":
                            g.cmdPassthroughMode = UsbPassthroughMode.Trigger;
                            break;

                        case "SYNC":
                            g.cmdPassthroughMode = UsbPassthroughMode.Sync;
                            break;

                        default:
                            //  Parameter values done match, error.
                            g.exitCode = ExitCode.CommandLineSwitchError;
                            passed = false;
                            Console.WriteLine("------------------------------------------------------");
                            Console.WriteLine("    USB Passthrough Mode Error!");
                            Console.WriteLine("    Mode must be AUTO, ON, OFF, TRIGGER, or SYNC");
                            Console.WriteLine("------------------------------------------------------");
                            // This break exits only the switch statement, so unlike the other
                            // errors the loop goes on with the next argument while passed stays
                            // false.
                            break;
                    }
                }
				else if( arg.StartsWith( "TRIGGER=")  == true ) 
				{
                    // The code keeps its original case and is handed to TriggerCodeAnalyzer; the
                    // switch is accepted only if the code is non-empty and the analyzer returns a
                    // setting.
                    g.triggerSettingCode = args[i].Substring(args[i].IndexOf('=') + 1);
                    g.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(g.triggerSettingCode);

					if( (g.triggerSettingCode != "") && (g.triggerSettingStruct != null))
					{
						flagParam |= flagTrigger;

                        // A trigger whose start type is StartType.E also turns on immediateStart,
                        // the same flag that /ISTART sets.
                        if (g.triggerSettingStruct.start.startType == StartType.E)
                            g.immediateStart = true;
					}
					else
					{
						//  Parameter values done match, error.
						g.exitCode = ExitCode.TriggerCodeAnalysisError;
						passed = false;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    Trigger Code Error!");
                        Console.WriteLine("    Trigger code: [" + g.triggerSettingCode + "] is invalid.");
						Console.WriteLine("    You can get help forming trigger codes via the GUI.");
						Console.WriteLine("       Select the 'Set Capture Triggers' button, select your");
						Console.WriteLine("       desired values, and then select the 'Code' button");
						Console.WriteLine("       to see the formatting of the resulting trigger code.");
						Console.WriteLine("------------------------------------------------------");
						// Every break in this chain leaves the for loop, so arguments after a
						// rejected one are never examined.
						break;
					}
				}
				else if( arg.StartsWith("TESTMINPOWER=") == true )
				{
					// The power limits use the invariant culture, so "12.5" parses the same on
					// every locale; a malformed number is a switch error.
					if( !float.TryParse(args[i].Substring( args[i].IndexOf('=')+1 ), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out g.testMinMainPower ) )
					{
						// TryParse writes straight into the setting, which holds 0 after a failed
						// parse; with AllowThousands, "1,250.5" reads as 1250.5.
						g.exitCode = ExitCode.CommandLineSwitchError;
						passed = false;
						Console.WriteLine("    Power parameter error: " + args[i]);
						break;
					}
					flagParam |= flagTestMin;
				}
				else if( arg.StartsWith("TESTMAXPOWER=") == true	 )
				{
					// Same rules as TESTMINPOWER; both switches may parse here, but having both is
					// rejected after the loop.
					if( !float.TryParse(args[i].Substring( args[i].IndexOf('=')+1 ), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out g.testMaxMainPower ) )
					{
						g.exitCode = ExitCode.CommandLineSwitchError;
						passed = false;
						Console.WriteLine("    Power parameter error: " + args[i]);
						break;
					}
					flagParam |= flagTestMax;
				}
				else if( arg.StartsWith( "LOADFILE=") == true) 
				{
					// For /LoadFile=run.pt5 the name is run.pt5, taken from the raw argument after
					// the first '='. File.Exists then resolves a relative name against the current
					// directory.
					g.loadFileName = ( args[i].StartsWith("/") || args[i].StartsWith("-") ) ? args[i].Substring( args[i].IndexOf('=')+1) : args[i] ;
					
					if( File.Exists( g.loadFileName ) )
					{
						flagParam |= flagLoadFile;
					}
					else
					{
						g.exitCode = ExitCode.LoadFileNotFound;
						passed = false;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    File \"" + g.loadFileName + "\" does not exist!"   );
						Console.WriteLine("------------------------------------------------------");																
						break;
					}
				}
				else if( arg.StartsWith("SAMPLING=") == true	 )
				{
					Console.WriteLine("------------------------------------------------------");
					Console.WriteLine("   Warning: SAMPLING argument ignored." );
					Console.WriteLine("   Sampling rate fixed at 5000." );
                    Console.WriteLine("------------------------------------------------------");

					// The given value is never read: the software rate is copied from the hardware
					// rate and sampling is fixed at 5000, yet flagSampling is still set.
					g.swSampleRate = g.hwSampleRate;
                    g.sampling = 5000.0f;
					flagParam |= flagSampling;
				}
				else if( arg.StartsWith("CAPTUREDATAMASK=") == true	 )
				{
					// The 0X test runs on the upper-cased copy, so both 0x and 0X match. The
					// digits are then read from the raw argument, skipping '=' and the two prefix
					// characters. For example 0x1777 parses as hex 1777, and 6007 given in decimal
					// yields the same mask.
					string temp = arg.Substring(arg.IndexOf('=')+1);
					
					try
					{
						if( temp.StartsWith("0X"))
							g.captureDataMask = Convert.ToUInt16(args[i].Substring( args[i].IndexOf('=')+3), 16 ) ;
						else
							g.captureDataMask = UInt16.Parse(args[i].Substring( args[i].IndexOf('=')+1) );

						// The mask is rejected unless it shares at least one bit with g.chanMask;
						// once accepted, ParseCaptureField rewrites the power, current and voltage
						// selections from it.
						if( (g.captureDataMask & g.chanMask) != 0)
						{
							ParseCaptureField( g.captureDataMask );
							flagParam |= flagCaptureMask;
						}
						else
						{
							//  Parameter values done match, error.
							g.exitCode = ExitCode.CaptureDataMaskParameterError;
							passed = false;
							Console.WriteLine("------------------------------------------------------");
							Console.WriteLine("    Invalid Capture Data Mask!");
							Console.WriteLine("------------------------------------------------------");																							
							break;
						}
					}
					catch
					{
						// Bad digits, or a value above 65535 that UInt16 cannot hold, throw and
						// land here with the same error as a mask with no channel bit.
						g.exitCode = ExitCode.CaptureDataMaskParameterError;
						passed = false;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    Invalid Capture Data Mask!");
						Console.WriteLine("------------------------------------------------------");																													
						break;
					}
				}
				else if( arg.StartsWith("NOHARDWARE") == true	 )
				{
					g.noPowerBox = true;
					flagParam |= flagNoPowerBox;
				}
				else if( arg.StartsWith("SERIAL=") == true	 )
				{
					// The serial is kept as typed and is only checked against attached devices
					// later, outside this parser.
					g.serialNumber = args[i].Substring( args[i].IndexOf('=')+1) ;
				    flagParam |= flagSerial;
				}
				else if( arg.StartsWith( "SAVEFILE=") == true) 
				{
					// The path is built when this switch is met, from tempDirectory and
					// serialNumber as they stand at that point, so /TEMPDIR and /SERIAL must come
					// earlier on the line to take part. With tempDirectory C:\T, serial 1234 and
					// /SaveFile=run.pt5 the result is C:\T\1234\run.pt5.
					g.saveFileName = g.tempDirectory + "\\" + g.serialNumber.ToString() + "\\" + args[i].Substring( args[i].IndexOf('=')+1 );
					
					// A path ending in pt4, in any case, stops parsing without setting passed to false or an
					// exit code, so the run later fails the missing-SAVEFILE check instead.
					if( g.saveFileName.EndsWith("pt4", StringComparison.OrdinalIgnoreCase) )
					{
						Console.WriteLine("---------------------------------------------------------------");
						Console.WriteLine("    pt4 filemode no longer supported.  Change SAVEFILE to .pt5 " );
						Console.WriteLine("---------------------------------------------------------------");
						break;
					}
					else
					{
						flagParam |= flagSaveFile;
					}
				}
				else if( arg.StartsWith( "KEEPPOWER") == true	 )
				{
					g.keepPower = true;
					flagParam |= flagKeepPower;
				}
				else if( arg.StartsWith( "VOUT=") == true	 )
				{
					// Custom is set before the value is checked, so it stays set even when this
					// switch is rejected.
					g.voutSetting = VoutSetting.Custom;
					bool voutValid = false;

					try
					{
						g.vout = float.Parse( args[i].Substring( args[i].IndexOf('=')+1), CultureInfo.InvariantCulture );
						// Accepted values are 0 or anything from 2.0 to 4.55 inclusive; 4.6 and
						// 1.5 both fail this test and end in the error block below.
						if( (g.vout >= 2.0f && g.vout <= 4.55f) || g.vout == 0 )
						{
							if (g.vout == 2.00f) // a vout of exactly 2.00 is equal to the OFF vOut setting which we filter on elsewhere, so just bump it up a little so it will give us good data.
								g.vout = 2.01f;

							g.startWithVout = true;
							flagParam |= flagVout;
							voutValid = true;
						}
						else
							passed = false;
					}
					catch
					{
						// A value that float.Parse cannot read lands here; both failure paths
						// leave voutValid false.
						passed = false;
					}

					// This one block reports both a parse failure and an out-of-range value, sets
					// the exit code and stops the loop.
					if( !voutValid )
					{
						g.exitCode = ExitCode.VoutParameterError;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    Vout parameter error!" );
						Console.WriteLine("    Please input a voltage value between 2.00 and 4.55!" );
						Console.WriteLine("------------------------------------------------------");
						break;
					}
				}
				else if( arg.StartsWith( "TEMPDIR=") == true	 )
				{
					// The directory must already exist; nothing here creates it.
					g.tempDirectory = args[i].Substring( args[i].IndexOf('=')+1);

					if( Directory.Exists(g.tempDirectory) )
					{
						flagParam |= flagTempDir;
					}
					else
					{
						g.exitCode = ExitCode.TempDirectoryDoesNotExist;
						passed = false;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    Directory does not exist!" );
						Console.WriteLine("------------------------------------------------------");					
						break;
					}
				}
				else if( arg.StartsWith("EXITCODES") == true)
				{
					// The exit code listing ends parsing with passed still true, and ExitRequested
					// makes the early return after the loop skip the combination checks.
					ShowExitCodes();
					g.exitCode = ExitCode.ExitRequested;
					break;
				}
				else if( arg.Equals("?") == true || arg.Equals("H") == true || arg.Equals("HELP") == true)
				{
					// Help names are matched exactly, so /HELPME is not help and falls through to
					// the final else.
					Usage();
					g.exitCode = ExitCode.ExitRequested;
					break;
				}
				else if( arg.StartsWith("CONFIG") == true )
				{
					// CONFIG stops the loop, so later arguments are ignored, but the combination
					// checks after the loop still run.
					g.isConfig = true;
					break;
				}
				else if( arg.StartsWith("FACTORY") == true )
				{
					// FACTORY implies CONFIG but, unlike it, lets parsing continue.
					g.isFactory  = true;
					g.isConfig = true;
				}
				else
				{
					// Only arguments that began with '/' or '-' reach here, since bare ones were
					// rewritten as LOADFILE. The name tested is the upper-cased copy without its
					// first character.
					if( File.Exists(arg) )
					{
						g.loadFileName = arg ;
						flagParam |= flagLoadFile;
					}
					else
					{
						//  Parameter values done match, error.
						g.exitCode = ExitCode.CommandLineSwitchError;
						passed = false;
						Console.WriteLine("------------------------------------------------------");
						Console.WriteLine("    Arg: "+ arg +" is not a valid command line flag!"   );
						Console.WriteLine("------------------------------------------------------");
						break;
					}
				}
			}

			// A failed argument or a help request returns before the combination checks.
			if(passed == false)
				return passed;
			else if(g.exitCode == ExitCode.ExitRequested)
				return passed;

			// These checks form an else-if chain, so only the first rule broken sets the exit code
			// and message.
			if( ( (flagParam & flagTestMin) != 0) && ( (flagParam & flagTestMax) != 0 ) )
			{
				//  Parameter values done match, error.
				g.exitCode = ExitCode.CommandLineSwitchError;
				passed = false;
				Console.WriteLine("------------------------------------------------------");
				Console.WriteLine("    Command line usage Error!" );
				Console.WriteLine("    You may only specify one of either /TESTMINPOWER or /TESTMAXPOWER." );
				Console.WriteLine("------------------------------------------------------");								
			}
			else if( ( ( (flagParam & flagTestMin ) !=0 ) ||  ( (flagParam & flagTestMax ) !=0) ) && ( (flagParam & flagRunMode) == 0 ) )
			{
				//  Parameter values done match, error.
				g.exitCode = ExitCode.CommandLineSwitchError;
				passed = false;
				Console.WriteLine("------------------------------------------------------");
				Console.WriteLine("    Command line usage Error!");
				Console.WriteLine("    You may not specify /TESTMINPOWER or /TESTMAXPOWER unless you specify /NOGUI.");
				Console.WriteLine("------------------------------------------------------");
				
			}
			else if( ((flagParam & flagNoPowerBox) != 0)  && ( (flagParam & flagSerial) != 0))
			{
				passed = false;
				g.exitCode = ExitCode.CommandLineSwitchError;
				Console.WriteLine("------------------------------------------------------");
				Console.WriteLine("    Command line usage Error!");
				Console.WriteLine("    If you specify to run in view only mode (/VIEWONLY),");
				Console.WriteLine("    do not specify a serial number(/SERIAL) for a device.");
				Console.WriteLine("------------------------------------------------------");
			}
			else if( ( (flagParam & flagRunMode) == 0 ) && ( ( flagParam & flagLoadFile ) != 0 ) && ( ( flagParam & flagSaveFile ) != 0 ) )
			{
				passed = false;
				g.exitCode = ExitCode.CommandLineSwitchError;
				Console.WriteLine("------------------------------------------------------");
				Console.WriteLine("    Command line usage Error!");
				Console.WriteLine("    You may not specify both /LOADFILE  and /SAVEFILE unless you specify /NOGUI.");
				Console.WriteLine("------------------------------------------------------");
			}
			else if(((flagParam & flagRunMode) !=0))
			{
                // The load-file plus power-test plus NOHARDWARE combination is exempt from the
                // trigger and save-file rules below. Any other run needs both, checked in that
                // order.
                if (((flagParam & flagLoadFile) != 0) &&
                    ((flagParam & flagTestMin) != 0 || (flagParam & flagTestMax) != 0) && ((flagParam & flagNoPowerBox) != 0))
                {
                    // This case is OK for noHardwareweirdness.  DV identical behavior 
                }
                else if ((flagParam & flagTrigger) == 0) 
				{
					g.exitCode = ExitCode.TriggerCodeAnalysisError;
					passed = false;
					Console.WriteLine("------------------------------------------------------");
					Console.WriteLine("    Trigger Code Error!");
					Console.WriteLine("    You must specify a /TRIGGER when running in NoGUI (/NOGUI) mode.");
					Console.WriteLine("------------------------------------------------------");
				}
				else if( (flagParam & flagSaveFile) == 0 )
				{
					g.exitCode = ExitCode.SaveFileError;
					passed = false;
					Console.WriteLine("------------------------------------------------------");
					Console.WriteLine("    Save File Error!");
					Console.WriteLine("    You must specify a /SAVEFILE when running in NoGUI mode.");
					Console.WriteLine("    Make sure the filename contains an extension of '.pt5'." );
					Console.WriteLine("------------------------------------------------------");
				}
			}
			return passed;
		}


		/// <summary>
		/// Prints each entry of GlobalString.ExitCodeStrings beside its array index, then the
		/// numeric value and name of ExitCode.Success.
		/// </summary>
		public static void ShowExitCodes()
		{
			Console.WriteLine("PowerMonitor Capture Data Tool.");
			Console.WriteLine("------------------------------------------------------");

			for( int i = 0 ; i<GlobalString.ExitCodeStrings.Length; i++ )
			{
				Console.WriteLine("    {0}  {1}", i, GlobalString.ExitCodeStrings[i] );
			}

			Console.WriteLine("------------------------------------------------------");
			Console.WriteLine("ExitCode [{0}] \"{1}\"", (int)ExitCode.Success , ExitCode.Success.ToString() );
		}

		/// <summary>
		/// Prints fixed help text; it reads no settings and sets no exit code, which ParseCmd does
		/// after calling it.
		/// </summary>
		public static void Usage()
		{
			Console.WriteLine("PowerMonitor Capture Data Tool Help.");
			Console.WriteLine("------------------------------------------------------");
			Console.WriteLine("/trigger={CODE}");
			Console.WriteLine("     . When this switch is present, trigger corresponding to the {CODE}" );
			Console.WriteLine("       should be used" );
			Console.WriteLine("     . If CODE is invalid, the PowerTool must exit with an appropriate" );
			Console.WriteLine("       error message. The error message should indicate the {CODE} can be" );
			Console.WriteLine("       obtained from the GUI" );
			Console.WriteLine("     . This switch is required for non-GUI operation" );

            Console.WriteLine("/IStart");
			Console.WriteLine("     . This switch indicates that sampling should begin immediately" );

			Console.WriteLine("/TestMinPower={power_in_mW}" );
			Console.WriteLine("     . If this switch is present, the PowerTool should return a success if" );
			Console.WriteLine("       average power over the entire capture buffer (whether captured or read" );
			Console.WriteLine("       in via /File switch) is greater or equal to the {power_in_mW}," );
			Console.WriteLine("       otherwise it should return a failure exit code (TBD). " );
			Console.WriteLine("/TestMaxPower={power_in_mW}" );
			Console.WriteLine("     . This switch is mutually exclusive but analogous to /TestMinPower," );
			Console.WriteLine("       however the pass criteria is for the power to be less than or equal to" );
			Console.WriteLine("       {power_in_mW}" );

			Console.WriteLine("/LoadFile={filename}" );
			Console.WriteLine("     . This switch makes the PowerTool load the capture file into the" );
			Console.WriteLine("       buffer on start-up" );
			Console.WriteLine("     . /LoadFile= switch may be omitted, if a non-switch (argument not" );
			Console.WriteLine("       beginning with \"/\") is found, it is assumed to be the filename" );

			Console.WriteLine("/SaveFile={filename}" );
			Console.WriteLine("     . This switch specifies the capture file name to be used for the " );
			Console.WriteLine("       capture buffer." );
			Console.WriteLine("     . The filename must be specified with a .pt5 extension." );
			Console.WriteLine("     . This switch is required for non-GUI operation" );

			Console.WriteLine("/CaptureDataMask={value}" );
			Console.WriteLine("     . This switch specifies which data to capture."  );
			Console.WriteLine("     . The value may be given in decimal format, or hexadecimal if prefixed" );
			Console.WriteLine("       with \"0x\"" );
			Console.WriteLine("     . If this switch is not specified, the default value is 0x1777.");

			Console.WriteLine("/NoHardware" );
			Console.WriteLine("     . This switch forces the PowerTool not to look for any PowerMonitor " );
			Console.WriteLine("       hardware (viewer-only mode)." );

			Console.WriteLine("/Serial={serial_number}" );
			Console.WriteLine("     . Forces the PowerTool to locate and connect to a specific PowerMonitor. " );
			Console.WriteLine("       If the PowerMonitor is not found,the PowerTool should return with an error" );

			Console.WriteLine("/KeepPower" );
			Console.WriteLine("     . This switch makes sure that main output voltage is not disabled on exit.");

			Console.WriteLine("/Vout={x.xx}" );
			Console.WriteLine("     . This switch sets the main output voltage value. Default is 3.7V if not set.");

			Console.WriteLine("/TempDir={path}" );
			Console.WriteLine("     . This switch will force the use of {path} for temporary files");

            Console.WriteLine("/UsbPassthroughMode={AUTO|ON|OFF}");
            Console.WriteLine("     . Sets USB passthrough mode to AUTO, ON, or OFF");
            Console.WriteLine("     . Default value is AUTO");

			Console.WriteLine("/ExitCodes" );
			Console.WriteLine("     . This switch causes the PowerTool to display all ExitCodes and their");
			Console.WriteLine("       descriptions.PowerTool exits immediately after displaying the help.");

			Console.WriteLine("/? or /h or /help" );
			Console.WriteLine("     . This switch causes PowerTool to display the help text showing all" );
			Console.WriteLine("       available switches, their syntax and brief description. PowerTool exits" );
			Console.WriteLine("       immediately after displaying the help." );
            
			Console.WriteLine("");
			Console.WriteLine("Example:" );
			Console.WriteLine("POWERTOOLCMD /Trigger={CODE} /SaveFile={filename}" );
			Console.WriteLine("    [/Vout={x.xx}] [[/LoadFile=][drive:][path]filename]" );
			Console.WriteLine("    " );
			Console.WriteLine("------------------------------------------------------");
			Console.WriteLine("ExitCode [0]." );
		}


		/// <summary>
		/// Builds a capture mask by ORing the g.field constant for each Min, Avg and Max bit set in
		/// the power, current and voltage selections. It counts those selections in fieldCount,
		/// which is reset first and can reach 9. Channel bits in the selections are not read. For
		/// power Min|Avg and voltage Max, the result is fieldMinPwr|fieldAvgPwr|fieldMaxVolt with
		/// fieldCount 3.
		/// </summary>
		public static UInt16 ParseCaptureMask(SelectField power, SelectField current, SelectField vout, ref UInt32 fieldCount )
		{
			GlobalSetting g = GlobalSetting.GetSettings();

			UInt16 captureMask = 0;
			fieldCount = 0;

			if( (power & SelectField.Min) != 0 )
			{
				captureMask |= g.fieldMinPwr;
				fieldCount++;
			}

			if( ( power & SelectField.Avg ) != 0 )
			{
				captureMask |= g.fieldAvgPwr;
				fieldCount++;
			}

			if( ( power & SelectField.Max ) != 0 )
			{
				captureMask |= g.fieldMaxPwr;
				fieldCount++;
			}

			if( ( current & SelectField.Min ) != 0 )
			{
				fieldCount++;
				captureMask |= g.fieldMinCurr;
			}

			if( ( current & SelectField.Avg ) != 0 )
			{
				fieldCount++;
				captureMask |= g.fieldAvgCurr;
			}

			if( ( current & SelectField.Max ) != 0 )
			{
				captureMask |= g.fieldMaxCurr;
				fieldCount++;
			}

			if( ( vout & SelectField.Min )!=0)
			{
				captureMask |= g.fieldMinVolt;
				fieldCount++;
			}

			if( ( vout & SelectField.Avg ) != 0 )
			{
				captureMask |= g.fieldAvgVolt;
				fieldCount++;
			}

			if( ( vout & SelectField.Max ) != 0 )
			{
				captureMask |= g.fieldMaxVolt;
				fieldCount++;
			}

			return captureMask;
		}

		/// <summary>
		/// Takes the selections from the given settings object, while the mask constants still come
		/// from the shared GlobalSetting instance.
		/// </summary>
		public static UInt16 ParseCaptureMask(GlobalSetting g, ref UInt32 fieldcount )
		{
			return ParseCaptureMask(g.powerField, g.currentField, g.voltageField, ref fieldcount );
		}

		/// <summary>
		/// Works the other way from ParseCaptureMask: the three selections are reset to None, then
		/// get Min, Avg and Max from the matching field bits. Only a kind with at least one of
		/// these also gets Main, Usb and Aux from the channel bits. The same channel bits go to
		/// every selected kind, so a mask with channel bits but no field bits leaves all three at
		/// None.
		/// </summary>
		public static void ParseCaptureField( UInt16 field)
		{
			GlobalSetting g = GlobalSetting.GetSettings();

			g.powerField = SelectField.None ;
			g.currentField = SelectField.None;
			g.voltageField = SelectField.None ;

			if( ( field & g.fieldMinPwr ) != 0 )
				g.powerField |= SelectField.Min ;
			if( ( field & g.fieldAvgPwr ) != 0 )
				g.powerField |= SelectField.Avg;
			if( ( field & g.fieldMaxPwr) != 0 )
				g.powerField |= SelectField.Max;

			if( g.powerField != 0)
			{
				if( ( field & g.chanMain ) != 0)
					g.powerField |= SelectField.Main ;
				if( ( field & g.chanUSB ) !=0 )
					g.powerField |= SelectField.Usb ;
				if( ( field & g.chanAux ) !=0 )
					g.powerField |= SelectField.Aux ;
			}

			if( ( field & g.fieldMinCurr ) != 0 )
				g.currentField |= SelectField.Min;
			if( ( field & g.fieldAvgCurr) !=0 )
				g.currentField |= SelectField.Avg;
			if( ( field & g.fieldMaxCurr) != 0 )
				g.currentField |= SelectField.Max;

			if( g.currentField != 0)
			{
				if( ( field & g.chanMain ) !=0 )
					g.currentField |= SelectField.Main ;
				if( ( field & g.chanUSB ) != 0 )
					g.currentField |= SelectField.Usb ;
				if( ( field & g.chanAux ) != 0 )
					g.currentField |= SelectField.Aux ;
			}

			if( ( field & g.fieldMinVolt ) != 0)
				g.voltageField |= SelectField.Min ;
			if( ( field & g.fieldAvgVolt ) != 0)
				g.voltageField |= SelectField.Avg ;
			if( ( field & g.fieldMaxVolt ) != 0)
				g.voltageField |= SelectField.Max ;

			if( g.voltageField != 0)
			{
				if( ( field & g.chanMain ) != 0 )
					g.voltageField |= SelectField.Main ;
				if( ( field & g.chanUSB ) != 0)
					g.voltageField |= SelectField.Usb ;
				if( ( field & g.chanAux ) != 0)
					g.voltageField |= SelectField.Aux ;
			}						
		}
	}
}
