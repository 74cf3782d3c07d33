/*
 * Lets the user pick a packaged firmware file, check it against the connected device and flash it
 * through an external loader process, and also offers confirm-and-run buttons for restoring
 * factory defaults, reverting configuration and rebooting the card. Selecting a file reads its
 * version metadata into fields and writes its firmware part to a temporary hex file. Starting the
 * update runs the rest on a worker thread, which connects, compares versions, asks the device to
 * reboot into programming mode, then launches the loader. The loader's console output is parsed
 * into a shared status field, and progress updates are sent to the UI dispatcher. A failed attempt
 * prompts the user and recurses with a higher retry count until the limit is reached.
 */
using GspiLibrary;
using Microsoft.Win32;
using Sld4Configurator.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;
namespace Sld4Configurator
{
	public sealed partial class ToolsPage : Page
	{
		/// <summary>
		/// Retry ceiling for the recursive flash routine. With 2, attempt 0 shows reboot
		/// instructions and attempt 1 shows recovery-mode instructions. Attempt 2 skips connecting,
		/// the version check and the reboot request, and runs the loader directly.
		/// </summary>
		private const int MaxRetries = 2;

		/// <summary>
		/// Prefixes read from the package's compatiblehardware element; a device is accepted when
		/// its hardware part number starts with any of them. Null until a file has been read.
		/// </summary>
		private string[] compatibleHardwareParts;

		/// <summary>
		/// Dotted version built from the third slash field of the part number and the four version
		/// elements. For example, part "X/Y/7" with 1, 2, 3, 0 gives "7.1.2.3.0". It is compared
		/// segment by segment with the device's version.
		/// </summary>
		private string firmwareFileVersion;

		private string firmwareFullVersion;

		private string firmwarePartNumber;

		/// <summary>
		/// Written by the output handler on process threads and read by the flash thread after the
		/// loader exits. It is reset to NotRun before each run, so a run with no recognised output
		/// reports NotRun.
		/// </summary>
		private FirmwareUpdateStatus firmwareUpdateStatus = FirmwareUpdateStatus.NotRun;

		/// <summary>
		/// Fixed path in the temp folder, overwritten on each successful file selection and deleted
		/// by the finalizer.
		/// </summary>
		private string tempHexFilePath;

		/// <summary>
		/// Backing property for PackageFileValid; set true only after both package parts were read
		/// and the hex file was written.
		/// </summary>
		private static readonly DependencyProperty PackageFileValidProperty = DependencyProperty.Register("PackageFileValid", typeof(bool), typeof(ToolsPage), null);

		private bool PackageFileValid
		{
			get
			{
				return (bool)this.GetValue(PackageFileValidProperty);
			}
			set
			{
				this.SetValue(PackageFileValidProperty, value);
			}
		}

		public ToolsPage()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Removes the extracted hex file when the page is finalized; nothing is deleted if no file
		/// was ever extracted.
		/// </summary>
		~ToolsPage()
		{
			if (this.tempHexFilePath != null)
			{
				File.Delete(this.tempHexFilePath);
			}
		}

		/// <summary>
		/// Copies in 8 KB chunks until Read returns zero; neither stream is closed here.
		/// </summary>
		private static void CopyStream(Stream input, Stream output)
		{
			byte[] buffer = new byte[8192];
			int bytesRead;
			while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, bytesRead);
			}
		}

		private void SelectFirmwareFile_Click(object sender, RoutedEventArgs e)
		{
			// Only .fwr files are offered; the filter expands to "Firmware Files (*.fwr)|*.fwr".
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Filter = string.Format(CultureInfo.InvariantCulture, "Firmware Files (*{0})|*{0}", ".fwr"),
				RestoreDirectory = true
			};
			// Cleared first so that a cancelled or failed selection leaves no stale path tooltip.
			this.txtFirmwareToLoad.ToolTip = null;
			if (openFileDialog.ShowDialog() == true)
			{
				try
				{
					// The .fwr file is opened as an Open Packaging Conventions package. A file
					// that is not one raises FileFormatException, which the outer handler catches.
					using (Package package = Package.Open(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
					{
						try
						{
							// GetPart throws InvalidOperationException when the part is absent,
							// and the first inner handler turns that into the bad-file message.
							// The same applies to the Firmware part below.
							PackagePart versionPart = package.GetPart(PackUriHelper.CreatePartUri(new Uri("Version", UriKind.Relative)));
							XmlDocument xmlDocument = new XmlDocument();
							xmlDocument.Load(versionPart.GetStream());
							// Indexing an empty node list yields null rather than throwing, so
							// each missing element reaches the null check that follows.
							XmlNode partNumberNode = xmlDocument.GetElementsByTagName("partnumber")[0];
							XmlNode majorVersionNode = xmlDocument.GetElementsByTagName("majorversion")[0];
							XmlNode minorVersionNode = xmlDocument.GetElementsByTagName("minorversion")[0];
							XmlNode featureNumberNode = xmlDocument.GetElementsByTagName("featurenumber")[0];
							XmlNode releaseCandidateNode = xmlDocument.GetElementsByTagName("releasecandidate")[0];
							XmlNode compatibleHardwareNode = xmlDocument.GetElementsByTagName("compatiblehardware")[0];
							// Any missing element disables the start button and reports a bad
							// file. The version fields and hex file stored from an earlier
							// selection are left as they were.
							if (partNumberNode == null || majorVersionNode == null || minorVersionNode == null || featureNumberNode == null || releaseCandidateNode == null || compatibleHardwareNode == null)
							{
								this.btnStartUpdate.IsEnabled = false;
								package.Close();
								GspiDebug.WriteDebugGeneral("SelectFirmwareFile: Version part does not contain correct elements");
								MessageBox.Show(SharedInfo.GetStringResource("loc_FirmwareFileBad"), SharedInfo.GetStringResource("loc_FirmwareUpdate"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
							}
							else
							{
								this.firmwarePartNumber = partNumberNode.InnerText;
								string majorVersion = majorVersionNode.InnerText;
								string minorVersion = minorVersionNode.InnerText;
								string featureNumber = featureNumberNode.InnerText;
								string releaseCandidate = releaseCandidateNode.InnerText;
								// The part number needs at least three slash-separated fields,
								// since field index 2 becomes the first segment of the file
								// version.
								string[] partNumberFields = this.firmwarePartNumber.Split('/');
								this.firmwareFileVersion = string.Format("{0}.{1}.{2}.{3}.{4}", partNumberFields[2], majorVersion, minorVersion, featureNumber, releaseCandidate);
								this.firmwareFullVersion = string.Format("{0}-{1}.{2}.{3}.{4}", this.firmwarePartNumber, majorVersion, minorVersion, featureNumber, releaseCandidate);
								// The text of each child element becomes one compatible prefix;
								// OfType skips text and comment nodes between them.
								this.compatibleHardwareParts = (from x in compatibleHardwareNode.ChildNodes.OfType<XmlElement>()
								select x.InnerText).ToArray();
								PackagePart firmwarePart = package.GetPart(PackUriHelper.CreatePartUri(new Uri("Firmware", UriKind.Relative)));
								// FileMode.Create truncates any hex file left by an earlier
								// selection.
								this.tempHexFilePath = Path.GetTempPath() + "SLD4Firmware.hex";
								using (FileStream fileStream = new FileStream(this.tempHexFilePath, FileMode.Create, FileAccess.Write))
								{
									CopyStream(firmwarePart.GetStream(), fileStream);
								}
								// Set only after the hex file has been fully written.
								this.PackageFileValid = true;
								this.txtFirmwareToLoad.Text = openFileDialog.FileName;
								// Moving the caret to the end and scrolling to its rectangle keeps
								// the end of a long path, the file name, visible in the box.
								this.txtFirmwareToLoad.CaretIndex = openFileDialog.FileName.Length;
								Rect rectFromCharacterIndex = this.txtFirmwareToLoad.GetRectFromCharacterIndex(this.txtFirmwareToLoad.CaretIndex);
								this.txtFirmwareToLoad.ScrollToHorizontalOffset(rectFromCharacterIndex.Right);
								this.txtFirmwareToLoad.ToolTip = openFileDialog.FileName;
							}
						}
						catch (InvalidOperationException)
						{
							this.PackageFileValid = false;
							GspiDebug.WriteDebugGeneral("SelectFirmwareFile: Either the Version or Firmware part does not exist");
							MessageBox.Show(SharedInfo.GetStringResource("loc_FirmwareFileBad"), SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}
						catch (XmlException)
						{
							this.PackageFileValid = false;
							GspiDebug.WriteDebugGeneral("SelectFirmwareFile: Version part cannot be read");
							MessageBox.Show(SharedInfo.GetStringResource("loc_FirmwareFileBad"), SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						}
					}
				}
				catch (FileFormatException)
				{
					this.PackageFileValid = false;
					GspiDebug.WriteDebugGeneral("SelectFirmwareFile: File is not a valid fwr file");
					MessageBox.Show(SharedInfo.GetStringResource("loc_FirmwareFileBad"), SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
		}

		/// <summary>
		/// In simulation mode the update does nothing. Otherwise every required loader file must
		/// exist. The update then runs on a new background thread, because it blocks on device
		/// calls, message boxes and the loader process.
		/// </summary>
		private void StartUpdate_Click(object sender, RoutedEventArgs e)
		{
			if (Settings.Default.UseSim)
			{
				return;
			}
			// An empty result means nothing is missing; otherwise the list of absent paths is
			// shown and no thread starts.
			string missingFiles = GetMissingFiles();
			if (missingFiles.Length == 0)
			{
				Thread thread = new Thread(new ParameterizedThreadStart(this.RunSTMFlashLoader));
				thread.Start(this.tempHexFilePath);
				return;
			}
			MessageBox.Show(SharedInfo.GetStringResource("loc_FlashLoaderFilesMissing") + "\n\n" + missingFiles, SharedInfo.GetStringResource("loc_Caption_FlashLoaderMissingFiles"), MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		/// <summary>
		/// Appends each absent file path followed by a newline; an empty string means every
		/// required file is present.
		/// </summary>
		private static string GetMissingFiles()
		{
			string text = string.Empty;
			if (!File.Exists(App.ExecutablePath + "\\STM32\\Map\\STM32_High-density_256K.STmap"))
			{
				text = text + App.ExecutablePath + "\\STM32\\Map\\STM32_High-density_256K.STmap\n";
			}
			if (!File.Exists(App.ExecutablePath + "\\STM32\\Files.dll"))
			{
				text = text + App.ExecutablePath + "\\STM32\\Files.dll\n";
			}
			if (!File.Exists(App.ExecutablePath + "\\STM32\\STBLLIB.dll"))
			{
				text = text + App.ExecutablePath + "\\STM32\\STBLLIB.dll\n";
			}
			if (!File.Exists(App.ExecutablePath + "\\STM32\\STUARTBLLIB.dll"))
			{
				text = text + App.ExecutablePath + "\\STM32\\STUARTBLLIB.dll\n";
			}
			if (!File.Exists(App.ExecutablePath + "\\STM32\\STMFLashLoader.exe"))
			{
				text = text + App.ExecutablePath + "\\STM32\\STMFLashLoader.exe\n";
			}
			return text;
		}

		/// <summary>
		/// Returns true only when the user may proceed. No connection returns false, and hardware
		/// incompatibility returns false after an error message. Otherwise the user confirms
		/// through a Yes/No prompt. A Gspi status error during interrogation lets the user choose
		/// to continue without a comparison.
		/// </summary>
		private bool CheckVersions()
		{
			if (!SharedInfo.SharedBindings.IsConnected)
			{
				return false;
			}
			GenericModule genericModule = new GenericModule(SharedInfo.Gspi);
			try
			{
				PeripheralTypeDataItem peripheralData = genericModule.GetPeripheralData(SharedInfo.CardMaster);
				// Prefix match using the invariant culture: a device part "ABC-123-01" is accepted
				// by a listed prefix "ABC-123".
				if (!this.compatibleHardwareParts.Any(p => peripheralData.HardwarePartNumber.StartsWith(p, StringComparison.InvariantCulture)))
				{
					MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_Error_PartNumbersIncompatible"), this.firmwareFullVersion, peripheralData.HardwarePartNumber), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Hand);
					return false;
				}
				// Differing firmware part numbers skip the version comparison entirely and ask the
				// user whether to continue anyway.
				if (!peripheralData.FirmwarePartNumber.Equals(this.firmwarePartNumber))
				{
					if (MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_FirmwarePartNumbersDiffer"), this.firmwarePartNumber, peripheralData.FirmwarePartNumber), SharedInfo.GetStringResource("loc_FirmwareVersions"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
					{
						return false;
					}
				}
				else
				{
					// Chooses one of three messages, defaulting to the match message: versions
					// match, file is newer, or file is older.
					string[] deviceSegments = peripheralData.FirmwareVersion.Split('.');
					string[] fileSegments = this.firmwareFileVersion.Split('.');
					string text = SharedInfo.GetStringResource("loc_FirmwareVersionsMatch");
					if (deviceSegments == null || fileSegments == null)
					{
						return false;
					}
					// With a different number of segments, the longer file version counts as newer
					// without its values being looked at. For example, device "7.1.2" against file
					// "7.1.2.3.0" is reported as newer.
					if (deviceSegments.Length != fileSegments.Length)
					{
						if (fileSegments.Length > deviceSegments.Length)
						{
							text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionNewer");
						}
						else
						{
							text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionOlder");
						}
					}
					else
					{
						// The first segment pair that parses and differs decides the result and
						// ends the loop. For example, device "7.1.2.3.0" against file "7.1.3.0.0"
						// stops at index 2, where 3 > 2, so the file is newer.
						for (int i = 0; i < deviceSegments.Length; i++)
						{
							string deviceSegment = deviceSegments[i];
							string fileSegment = fileSegments[i];
							int deviceNumber;
							int fileNumber;
							if (int.TryParse(deviceSegment, out deviceNumber) && int.TryParse(fileSegment, out fileNumber))
							{
								if (deviceNumber != fileNumber)
								{
									if (fileNumber > deviceNumber)
									{
										text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionNewer");
										break;
									}
									text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionOlder");
									break;
								}
							}
							else
							{
								// When either segment is not an integer, the whole version strings
								// are compared ordinally instead. The loop continues here, so a
								// later numeric segment that differs can still overwrite the
								// choice.
								int comparison = string.Compare(peripheralData.FirmwareVersion, this.firmwareFileVersion, StringComparison.Ordinal);
								if (comparison == 0)
								{
									text = SharedInfo.GetStringResource("loc_FirmwareVersionsMatch");
								}
								else if (comparison > 0)
								{
									text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionOlder");
								}
								else
								{
									text = SharedInfo.GetStringResource("loc_FirmwareVersionsUpgradeVersionNewer");
								}
							}
						}
					}
					// The chosen format string receives the file's full version first and then the
					// device's; answering No cancels the update.
					if (MessageBox.Show(string.Format(CultureInfo.CurrentCulture, text, this.firmwareFullVersion, peripheralData.FirmwareFullVersion), SharedInfo.GetStringResource("loc_FirmwareVersions"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
					{
						return false;
					}
				}
			}
			catch (GspiMessageStatusException ex)
			{
				GspiDebug.WriteDebugGspiInterrogationResponseStatus("btnStartUpdate_Click", ex.Status);
				if (MessageBox.Show(SharedInfo.GetStringResource("loc_Error_FirmwareVersionComparisonNotPossible"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Entry point for the worker thread. It records whether a connection existed beforehand,
		/// runs the first attempt, then resets the progress display on the UI thread.
		/// </summary>
		private void RunSTMFlashLoader(object hexFilePath)
		{
			bool isConnected = SharedInfo.SharedBindings.IsConnected;
			this.RunSTMFlashLoader(hexFilePath, 0, false);
			this.Dispatcher.BeginInvoke(new Action(delegate
			{
				this.UpdateOperationText(string.Empty);
				this.UpdateOperationStatusText(string.Empty);
				this.SetProgressMode(false);
				this.SetProgress(1, 0);
			}));
			// Disconnects only when there was no connection before and the update did not succeed;
			// a successful update reconnects on its own.
			if (!isConnected && this.firmwareUpdateStatus != FirmwareUpdateStatus.Success)
			{
				SharedInfo.Gspi.Disconnect();
			}
		}

		private void RunSTMFlashLoader(object hexFilePath, int retryCount, bool versionConfirmed)
		{
			// Attempt 0 shows reboot instructions; attempt 1, the last before the limit, shows
			// recovery-mode instructions.
			string instructions = (retryCount + 1 < MaxRetries) ? SharedInfo.GetStringResource("loc_RebootInstructions") : SharedInfo.GetStringResource("loc_RecoveryModeInstructions");
			// Below the retry limit, the device must be connected and its versions accepted before
			// anything is flashed. On the final attempt this block is skipped.
			if (retryCount < MaxRetries)
			{
				if (!SharedInfo.SharedBindings.IsConnected)
				{
					// Invoke is synchronous, so the connection check that follows sees the result
					// of this connect attempt made on the UI thread.
					this.Dispatcher.Invoke(new Action(delegate
					{
						Sld4MainWindow.Instance.Connect(true, false);
					}), new object[0]);
				}
				if (!SharedInfo.SharedBindings.IsConnected)
				{
					// OK retries with the next count. Cancel ends the update and clears the
					// communicating flag.
					if (MessageBox.Show(instructions, SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
					{
						SharedInfo.SharedBindings.IsCommunicating = false;
					}
					else
					{
						this.RunSTMFlashLoader(hexFilePath, retryCount + 1, versionConfirmed);
					}
					return;
				}
				// The version check runs once. The confirmed flag is passed on to later attempts
				// so the user is not asked again.
				if (!versionConfirmed)
				{
					if (!this.CheckVersions())
					{
						return;
					}
					versionConfirmed = true;
				}
			}
			this.Dispatcher.Invoke(new Action(delegate
			{
				this.SetProgressMode(true);
				this.txtOperation.Text = string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_Operation_Connecting"), Settings.Default.COMPort);
			}), new object[0]);
			if (retryCount < MaxRetries)
			{
				SharedInfo.SharedBindings.IsCommunicating = true;
				// The device is asked over the existing link to enter programming mode, and that
				// link is then dropped before the loader is started.
				bool rebooted = this.RebootToProgrammingMode();
				if (SharedInfo.SharedBindings.IsConnected)
				{
					SharedInfo.Gspi.Disconnect();
				}
				if (!rebooted)
				{
					if (MessageBox.Show(instructions, SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
					{
						SharedInfo.SharedBindings.IsCommunicating = false;
					}
					else
					{
						this.RunSTMFlashLoader(hexFilePath, retryCount + 1, versionConfirmed);
					}
					return;
				}
			}
			// From here the shared bindings report an active connection while the loader runs.
			SharedInfo.SharedBindings.IsCommunicating = true;
			SharedInfo.SharedBindings.IsConnected = true;
			Process process = CreateFlashLoaderProcess();
			// The operation options are appended to the connection options from
			// CreateFlashLoaderProcess. They select the device map, then erase, download the given
			// hex file, and add the final -r address option as written.
			string arguments = process.StartInfo.Arguments + " -i STM32_High-density_256K";
			arguments += string.Format(CultureInfo.InvariantCulture, " -e --all -d --fn \"{0}\"", hexFilePath);
			arguments += " -r --a 8000000";
			process.OutputDataReceived += new DataReceivedEventHandler(this.STMFlashLoader_OutputDataReceived);
			process.EnableRaisingEvents = true;
			process.Exited += new EventHandler(this.STMFlashLoader_Exited);
			process.StartInfo.Arguments = arguments;
			// Reset before Start, so only output from this run can set a result.
			this.firmwareUpdateStatus = FirmwareUpdateStatus.NotRun;
			try
			{
				process.Start();
				process.BeginOutputReadLine();
				// Blocks this worker thread until the loader exits. A half-second pause then comes
				// before the process is closed and the status set by the output handler is read.
				process.WaitForExit();
				Thread.Sleep(500);
				process.Close();
				// The resource key ends with the status as a decimal number; for example,
				// DownloadFail gives "loc_FirmwareUpdateStatus_3". Reordering the enum therefore
				// changes which message is shown.
				string resource = "loc_FirmwareUpdateStatus_";
				resource += this.firmwareUpdateStatus.ToString("d");
				if (this.firmwareUpdateStatus != FirmwareUpdateStatus.Success)
				{
					// The UI text and shared flags are updated asynchronously on the dispatcher,
					// while the prompts below are shown from this worker thread.
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						this.UpdateOperationText(SharedInfo.GetStringResource("loc_DownloadFailure"));
						this.UpdateOperationStatusText(string.Empty);
						SharedInfo.SharedBindings.IsCommunicating = false;
						SharedInfo.SharedBindings.IsConnected = false;
					}));
					// After the final attempt only the status message is shown; earlier attempts
					// offer another try with the next instructions.
					if (retryCount >= MaxRetries)
					{
						MessageBox.Show(SharedInfo.GetStringResource(resource), SharedInfo.GetStringResource("loc_DownloadFailure"), MessageBoxButton.OK, MessageBoxImage.Hand);
					}
					else
					{
						if (MessageBox.Show(instructions, SharedInfo.GetStringResource("loc_CaptionFirmwareUpdate"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
						{
							SharedInfo.SharedBindings.IsCommunicating = false;
						}
						else
						{
							this.RunSTMFlashLoader(hexFilePath, retryCount + 1, versionConfirmed);
						}
					}
				}
				else
				{
					// Waits five seconds after success before clearing the flags and reconnecting
					// on the UI thread.
					Thread.Sleep(5000);
					SharedInfo.SharedBindings.IsCommunicating = false;
					SharedInfo.SharedBindings.IsConnected = false;
					this.Dispatcher.BeginInvoke(new Action(delegate
					{
						this.UpdateOperationText(SharedInfo.GetStringResource("loc_DownloadSuccess"));
						this.UpdateOperationStatusText(string.Empty);
						Sld4MainWindow.Instance.Connect(true, true);
					}));
					MessageBox.Show(SharedInfo.GetStringResource(resource), SharedInfo.GetStringResource("loc_DownloadSuccess"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
				}
			}
			catch (Win32Exception)
			{
				// A Win32Exception from starting the process is reported as a missing loader
				// executable.
				SharedInfo.SharedBindings.IsCommunicating = false;
				SharedInfo.SharedBindings.IsConnected = false;
				MessageBox.Show(SharedInfo.GetStringResource("loc_FlashLoaderFilesMissing") + "\n\n" + App.ExecutablePath + "\\STM32\\STMFLashLoader.exe", SharedInfo.GetStringResource("loc_Caption_FlashLoaderMissingFiles"), MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Builds the loader process with connection options only; the caller appends the operation
		/// arguments. The port number is the COM port name after its first three characters, e.g.
		/// "COM12" gives 12.
		/// </summary>
		private static Process CreateFlashLoaderProcess()
		{
			Settings settings = Settings.Default;
			int portNumber = int.Parse(settings.COMPort.Substring(3), CultureInfo.InvariantCulture);
			string arguments = string.Format(CultureInfo.InvariantCulture, "-c --pn {0} --br {1} --db {2} --pr {3} --sb {4} --to {5}", portNumber, ConnectionInformation.BaudRate, ConnectionInformation.DataBits, ConnectionInformation.BootLoaderParity, (int)ConnectionInformation.StopBits, ConnectionInformation.Timeout);
			Process process = new Process();
			process.StartInfo.FileName = App.ExecutablePath + "\\STM32\\STMFlashLoader.exe";
			// UseShellExecute must be false for standard output to be redirected. That output
			// feeds STMFlashLoader_OutputDataReceived once BeginOutputReadLine is called.
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			process.StartInfo.Arguments = arguments;
			return process;
		}

		/// <summary>
		/// Connects on the UI thread if needed, then returns the module's answer to the reboot
		/// request. A Gspi status error is logged and reported as false; other exceptions propagate
		/// to the caller.
		/// </summary>
		private bool RebootToProgrammingMode()
		{
			try
			{
				if (!SharedInfo.SharedBindings.IsConnected)
				{
					this.Dispatcher.Invoke(new Action(delegate
					{
						Sld4MainWindow.Instance.Connect(true, false);
					}), new object[0]);
				}
				GenericModule genericModule = new GenericModule(SharedInfo.Gspi);
				return genericModule.RebootToProgramMode();
			}
			catch (GspiMessageStatusException ex)
			{
				GspiDebug.WriteDebugGspiInterrogationResponseStatus("RebootToProgrammingMode", ex.Status);
			}
			return false;
		}

		/// <summary>
		/// Runs on a process thread when the loader exits, and resets the progress bar to
		/// determinate and empty through the dispatcher.
		/// </summary>
		private void STMFlashLoader_Exited(object sender, EventArgs e)
		{
			this.Dispatcher.BeginInvoke(new RunFunctionBool(this.SetProgressMode), false);
			this.Dispatcher.BeginInvoke(new SetMinMax(this.SetProgress), 1, 0);
		}

		/// <summary>
		/// Runs on a process thread for each output line. Lines are upper-cased and matched by
		/// keyword. Failures and success set the status field, while progress and operation text go
		/// through the dispatcher.
		/// </summary>
		private void STMFlashLoader_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null && e.Data.Length != 0)
			{
				string text = e.Data.ToUpperInvariant();
				// The port-opening line is handled in the last branches: OK switches the text to
				// entering boot mode, and anything else records PortOpenFail.
				if (!text.Contains("OPENING PORT"))
				{
					if (text.Contains("ACTIVATING DEVICE"))
					{
						if (text.Contains("OK"))
						{
							this.Dispatcher.BeginInvoke(new UpdateText(this.UpdateOperationText), SharedInfo.GetStringResource("loc_Operation_Downloading"));
						}
						else
						{
							this.firmwareUpdateStatus = FirmwareUpdateStatus.DeviceBootModeFail;
						}
					}
					else if (text.Contains("DOWNLOADING"))
					{
						if (text.Contains("PAGE"))
						{
							if (text.Contains("OK"))
							{
								// For a line such as "DOWNLOADING PAGE 3 OF 10 ... OK", the page
								// becomes 3 + 1 = 4 and the count 10, so the bar shows 4 of 10.
								// Without an "OF n" part the count stays 0.
								Regex regex = new Regex("PAGE \\d+");
								Match match = regex.Match(text);
								int page = int.Parse(match.ToString().Substring(match.ToString().IndexOf(' ')).Trim(), CultureInfo.InvariantCulture) + 1;
								regex = new Regex("OF \\d+");
								match = regex.Match(text);
								int pageCount = 0;
								if (match.ToString().Length != 0)
								{
									pageCount = int.Parse(match.ToString().Substring(match.ToString().IndexOf(' ')).Trim(), CultureInfo.InvariantCulture);
								}
								this.Dispatcher.BeginInvoke(new SetMinMax(this.SetProgress), pageCount, page);
								this.Dispatcher.BeginInvoke(new UpdateText(this.UpdateOperationStatusText), string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_Status_PageInformation"), page, pageCount));
							}
							else
							{
								this.firmwareUpdateStatus = FirmwareUpdateStatus.DownloadFail;
							}
						}
						else
						{
							// A downloading line without page details switches the bar to
							// determinate and shows the downloading text.
							this.Dispatcher.BeginInvoke(new RunFunctionBool(this.SetProgressMode), false);
							this.Dispatcher.BeginInvoke(new UpdateText(this.UpdateOperationText), SharedInfo.GetStringResource("loc_Operation_Downloading"));
						}
					}
					else if (text.Contains("YOUR CODE IS"))
					{
						// Only this line marks the run as successful.
						this.firmwareUpdateStatus = FirmwareUpdateStatus.Success;
					}
				}
				else if (text.Contains("OK"))
				{
					this.Dispatcher.BeginInvoke(new UpdateText(this.UpdateOperationText), SharedInfo.GetStringResource("loc_Operation_EnteringBootMode"));
				}
				else
				{
					this.firmwareUpdateStatus = FirmwareUpdateStatus.PortOpenFail;
				}
			}
		}

		private void UpdateOperationText(string text)
		{
			this.txtOperation.Text = text;
		}

		private void UpdateOperationStatusText(string text)
		{
			this.txtOperationStatus.Text = text;
		}

		/// <summary>
		/// Maximum is set before Value.
		/// </summary>
		private void SetProgress(int max, int value)
		{
			this.progressFirmwareDownload.Maximum = max;
			this.progressFirmwareDownload.Value = value;
		}

		/// <summary>
		/// True shows the indeterminate animation used while connecting.
		/// </summary>
		private void SetProgressMode(bool inDeterminate)
		{
			this.progressFirmwareDownload.IsIndeterminate = inDeterminate;
		}

		/// <summary>
		/// After a Yes to a confirmation naming the current card, asks the module to restore
		/// factory defaults and reports the boolean result. A Gspi status error is logged and shown
		/// as a failure.
		/// </summary>
		private void Restore_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_RestoreConfirmation"), CardAddressToCardName.Convert(SharedInfo.CardAddress)), SharedInfo.GetStringResource("loc_RestoreFactoryDefaults"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				GenericModule genericModule = new GenericModule(SharedInfo.Gspi);
				try
				{
					bool restored = genericModule.RestoreFactoryDefaults(SharedInfo.CardAddress);
					if (restored)
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RestoreSuccessful"), SharedInfo.GetStringResource("loc_RestoreFactoryDefaults"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					else
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RestoreFailed"), SharedInfo.GetStringResource("loc_RestoreFactoryDefaults"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					}
				}
				catch (GspiMessageStatusException ex)
				{
					GspiDebug.WriteDebugGspiInterrogationResponseStatus("RestoreClick", ex.Status);
					MessageBox.Show(SharedInfo.GetStringResource("loc_RestoreFailed"), SharedInfo.GetStringResource("loc_RestoreFactoryDefaults"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Same confirm, call and report pattern; reverting erases the bulk data in the area cast
		/// from LoopAreaCode.Config on the current card.
		/// </summary>
		private void Revert_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_RevertConfirmation"), CardAddressToCardName.Convert(SharedInfo.CardAddress)), SharedInfo.GetStringResource("loc_RevertToSwitchSettings"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				GenericModule genericModule = new GenericModule(SharedInfo.Gspi);
				try
				{
					bool reverted = genericModule.EraseBulkData(SharedInfo.CardAddress, (AreaCode)LoopAreaCode.Config);
					if (reverted)
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RevertSuccessful"), SharedInfo.GetStringResource("loc_RevertToSwitchSettings"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					else
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RevertFailed"), SharedInfo.GetStringResource("loc_RevertToSwitchSettings"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					}
				}
				catch (GspiMessageStatusException ex)
				{
					GspiDebug.WriteDebugGspiInterrogationResponseStatus("RevertClick", ex.Status);
					MessageBox.Show(SharedInfo.GetStringResource("loc_RevertFailed"), SharedInfo.GetStringResource("loc_RevertToSwitchSettings"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Same confirm, call and report pattern, resetting the current card.
		/// </summary>
		private void Reboot_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_RebootConfirmation"), CardAddressToCardName.Convert(SharedInfo.CardAddress)), SharedInfo.GetStringResource("loc_RebootDevice"), MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				GenericModule genericModule = new GenericModule(SharedInfo.Gspi);
				try
				{
					bool rebooted = genericModule.ResetDevice(SharedInfo.CardAddress);
					if (rebooted)
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RebootSuccessful"), SharedInfo.GetStringResource("loc_RebootDevice"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					else
					{
						MessageBox.Show(SharedInfo.GetStringResource("loc_RebootFailed"), SharedInfo.GetStringResource("loc_RebootDevice"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
					}
				}
				catch (GspiMessageStatusException ex)
				{
					GspiDebug.WriteDebugGspiInterrogationResponseStatus("RebootClick", ex.Status);
					MessageBox.Show(SharedInfo.GetStringResource("loc_RebootFailed"), SharedInfo.GetStringResource("loc_RebootDevice"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		/// <summary>
		/// Numeric values 0 to 5 in declaration order form the suffix of the status message
		/// resource keys.
		/// </summary>
		private enum FirmwareUpdateStatus
		{
			Success,
			PortOpenFail,
			DeviceBootModeFail,
			DownloadFail,
			VerifyFail,
			NotRun
		}

		/// <summary>
		/// Typed delegates let Dispatcher.BeginInvoke pass arguments to these UI methods.
		/// </summary>
		private delegate void RunFunctionBool(bool value);

		private delegate void SetMinMax(int max, int value);

		private delegate void UpdateText(string text);
	}
}
