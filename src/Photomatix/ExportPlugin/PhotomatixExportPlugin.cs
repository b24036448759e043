/*
 * Offers one host action that sends a group of images to an external HDR program and returns the
 * image that program saves. GetEditingActions records how many files the host reports in
 * filesCount. GetSettings and ValidateSettings read that count to decide whether the file-naming
 * choice is shown and read. Choices are stored in PluginRegistry so the next settings display
 * starts from them. StartEditingTask finds the executable through GetPhotomatixClientPath and
 * builds the output path in GetPluginSettings. It then drives the program with PhotomatixClient
 * commands and returns the saved file, or an empty name on cancel.
 */
using PhaseOne.Plugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace Photomatix.ExportPlugin
{
	public class PhotomatixExportPlugin : IEditingPlugin, IFileHandlingPlugin, IActionSettings, IVariantProcessing
	{
		/// <summary>
		/// Parsed with System.Version in IsValidVersionPMP, so an executable whose product version
		/// is 6.1.9 is rejected and 6.2 or anything later is accepted.
		/// </summary>
		private const string MinRequestedVersionPMP = "6.2";
		private const string AppExeNamePMP = "PhotomatixPro.exe";
		private const string AppFolderNamePMP = "PhotomatixPro6";

		/// <summary>
		/// Display texts only; GetSettings pairs them with the option IDs that ValidateSettings and
		/// GetPluginSettings compare against.
		/// </summary>
		private const string fileNameCombined = "Combined file names";
		private const string fileNameFirstPhoto = "File name of first photo";

		private const string jpg = "JPEG";
		private const string tiff8 = "TIFF 8-BIT";
		private const string tiff16 = "TIFF 16-BIT";

		/// <summary>
		/// Loads the PNG used as the action icon by reading the file through a stream that stays
		/// assigned as the bitmap's source.
		/// </summary>
		BitmapImage getImage(string argPath)
		{
			Stream imageStreamSource = File.OpenRead(argPath);
			BitmapImage bitmap = new BitmapImage();
			bitmap.BeginInit();
			bitmap.StreamSource = imageStreamSource;
			bitmap.EndInit();
			return bitmap;
		}

		private readonly BitmapImage pluginIcon;
		private readonly PluginAction openInPhotomatixPro;
		private string photomatixProPath;
		/// <summary>
		/// Sum of the per-type counts from the last GetEditingActions call; above 1, the
		/// file-naming list is offered and read back.
		/// </summary>
		private int filesCount;
		/// <summary>
		/// Rebuilt on each GetSettings call, so these fields only hold the items from the most
		/// recent display.
		/// </summary>
		private ListItem fileNameList;
		private ListItem fileFormatList;
		private TextItem customSuffix;

		/// <summary>
		/// Registry access is initialised before anything reads PluginRegistry values, and the icon
		/// is loaded from the folder holding this assembly.
		/// </summary>
		public PhotomatixExportPlugin()
		{
			PluginRegistry.Initialize(this.GetType().Assembly);
			pluginIcon = getImage(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "icon.png"));
			openInPhotomatixPro = new PluginAction("Merge to HDR with Photomatix Pro", "openInPMPId") { Image = pluginIcon };
		}

		/// <summary>
		/// All selected files go into one task with a fresh id, so the external program receives
		/// them together as one merge.
		/// </summary>
		public IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles)
		{
			yield return new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, argFiles);
		}

		// Gets a set of display options for an action
		public IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues)
		{
			// The naming choice only makes sense when several files are merged into one output.
			if (filesCount > 1)
			{
				fileNameList = new ListItem("file-name", "File Name", new ListOption[] {
						new ListOption ("file-name-combined", fileNameCombined),
						new ListOption ("file-name-of-first", fileNameFirstPhoto)
				});
				// FileNamingScheme is used as an index into the entries, so 0 selects combined
				// names and 1 selects the first photo's name, matching the order above.
				fileNameList.Value = fileNameList.Entries.ToArray()[PluginRegistry.FileNamingScheme] as ListOption;
			}

			fileFormatList = new ListItem("output-format", "Format", new ListOption[] {
					new ListOption ("output-format-jpeg",  jpg),
					new ListOption ("output-format-tiff8",  tiff8),
					new ListOption ("output-format-tiff16",  tiff16),
			});
			// OutputFileFormat indexes this list the same way: 0 JPEG, 1 TIFF 8-bit, 2 TIFF
			// 16-bit.
			fileFormatList.Value = fileFormatList.Entries.ToArray()[PluginRegistry.OutputFileFormat] as ListOption;

			customSuffix = new TextItem("file-name-suffix", "Suffix");
			customSuffix.Value = PluginRegistry.CustomSuffix;

			List<Element> settingsList = new List<Element>();
			if (filesCount > 1)
				settingsList.Add(fileNameList);
			settingsList.Add(customSuffix);
			settingsList.Add(fileFormatList);

			return new ElementsGroup[]
			{
					new ElementsGroup("plugin-output-settings", "Photomatix Pro",
						settingsList.ToArray())
			};
		}

		// Called when a new value is selected for an action.
		public bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue)
		{
			// Only the suffix is saved as it is typed; list choices are saved when
			// ValidateSettings runs.
			if (argUpdatedKey == "file-name-suffix")
				PluginRegistry.CustomSuffix = argUpdatedValue as string;
			return false;
		}

		public ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings)
		{
			object selectedValue;

			// Maps option IDs back to the stored indices that GetSettings uses, so a confirmed
			// choice is pre-selected on the next display.
			if ((filesCount > 1) && argSettings.TryGetValue("file-name", out selectedValue))
			{
				string fileNameOption = selectedValue.ToString();
				if (fileNameOption == "file-name-combined")
					PluginRegistry.FileNamingScheme = 0;
				else if (fileNameOption == "file-name-of-first")
					PluginRegistry.FileNamingScheme = 1;
				else if (fileNameOption == "file-name-custom")
					PluginRegistry.FileNamingScheme = 3;
			}
			if (argSettings.TryGetValue("output-format", out selectedValue))
			{
				string outputFormatOption = selectedValue.ToString();
				if (outputFormatOption == "output-format-jpeg")
					PluginRegistry.OutputFileFormat = 0;
				else if (outputFormatOption == "output-format-tiff8")
					PluginRegistry.OutputFileFormat = 1;
				else if (outputFormatOption == "output-format-tiff16")
					PluginRegistry.OutputFileFormat = 2;
			}
			PluginRegistry.ReimportToC1 = true;
			return new ValidationResult();
		}

		/// <summary>
		/// Asks the host to hand over TIFF files with annotations, standards-compliant keywords and
		/// resampled scaling; these settings are not shown to the user.
		/// </summary>
		public IDictionary<string, object> GetProcessingSettingsForAction(PluginAction argAction)
		{
			return new Dictionary<string, object>
				{
					{
						"COSupportedFileFormats",
						ProcessSettings.COProcessFileFormat.FormatTIFF
					},
					{
						"fileFormat",
						ProcessSettings.COProcessFileFormat.FormatTIFF
					},
					{
						"includeAnnotations",
						true
					},
					{
						"includeKeywordsMetadata",
						ProcessSettings.COProcessMetadataIncludeKeywords.StandardsCompliant
					},
					{
						"scaleMethod",
						ProcessSettings.COProcessScaleMethod.Resample
					}
				};
		}

		public ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction)
		{
			return ProcessingSettingsVisibility.Hidden;
		}

		public IEnumerable<PluginAction> GetOpenWithActions(IDictionary<string, int> argInfo, OpenWithPluginRole argRole)
		{
			yield return openInPhotomatixPro;
		}

		/// <summary>
		/// Returns the common leading part of both strings, or null when it is shorter than
		/// minSeuilLen. For "IMG_0012" and "IMG_0015" the prefixes match up to i = 7, the loop
		/// breaks at i = 8, and the method returns "IMG_001".
		/// </summary>
		string DebutCommun(string fic1, string fic2, int minSeuilLen)
		{
			string debut = null;
			int i = 1;
			int minForLoop = fic1.Length;
			if (fic2.Length < minForLoop)
				minForLoop = fic2.Length;
			while (i <= minForLoop)
			{
				if (fic1.Substring(0, i) != fic2.Substring(0, i))
					break;
				i++;
			}

			// i ends one past the matched length, so the result has i - 1 characters; with
			// minSeuilLen 2, at least two shared characters are needed.
			if (i > minSeuilLen)
				debut = fic1.Substring(0, i - 1);

			return debut;
		}

		/// <summary>
		/// Builds one output name from several inputs: identical names return the first, and short
		/// differing tails are appended to the first name. For example, ...IMG_0012, ...IMG_0013
		/// and ...IMG_0014 share ...IMG_001, so the result is ...IMG_0012_3_4.
		/// </summary>
		public string GetCombinedFileName(string[] inputFileNames)
		{
			if ((inputFileNames == null) || (inputFileNames.Length <= 0))
				return null;

			bool allIdentical = true;
			for (int i = 1; i < inputFileNames.Length; i++)
			{
				if ((inputFileNames[i] == null) || (inputFileNames[i - 1] == null) || (inputFileNames[i] != inputFileNames[i - 1]))
				{
					allIdentical = false;
					break;
				}
			}
			if (allIdentical)
				return inputFileNames[0];

			// Sorting puts the lowest name first, so f1 becomes the base name and the tails follow
			// in ascending order.
			Array.Sort(inputFileNames);

			string outFileName = null;
			string f1 = null;
			string longuestCommonPart = null;
			int maxLength = 0;

			int fileIndex = 0;
			foreach (string fileName in inputFileNames)
			{
				if (fileName != null)
				{
					if (fileName.Length > maxLength)
						maxLength = fileName.Length;

					// The prefix is narrowed file by file; once it becomes null it stays null, and
					// the fallback naming below is used.
					if (fileIndex == 0)
					{
						f1 = fileName;
					}
					else if (fileIndex == 1)
					{
						longuestCommonPart = DebutCommun(f1, fileName, 2);
					}
					else if (fileIndex > 1)
					{
						if (longuestCommonPart != null)
							longuestCommonPart = DebutCommun(longuestCommonPart, fileName, 2);
					}
					fileIndex++;
				}
			}

			fileIndex = 0;

			if (longuestCommonPart != null)
			{
				// Tails are only appended when the longest name is less than 8 characters longer
				// than the shared prefix, which keeps the combined name short.
				if ((maxLength - longuestCommonPart.Length) < 8)
				{
					outFileName = f1;
					// Still try create Merge file name from this
					foreach (string fileName in inputFileNames)
					{
						if (fileIndex > 0)
						{
							outFileName = outFileName + "_" +
								fileName.Substring(longuestCommonPart.Length);
						}
						fileIndex++;
					}
				}
			}

			// With more than 7 files, or no usable prefix, the name becomes a count instead: 9
			// files give ...IMG_0012And8more.
			if ((outFileName == null) || (inputFileNames.Length > 7))
			{
				if (f1 != null)
					outFileName = f1 + "And" + (inputFileNames.Length - 1).ToString() + "more";
			}

			return outFileName;
		}

		/// <summary>
		/// Besides returning the action, this stores the file total that the settings methods
		/// depend on.
		/// </summary>
		public IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo)
		{
			filesCount = 0;
			foreach (KeyValuePair<string, int> entry in argInfo)
			{
				filesCount += entry.Value;
			}
			return new PluginAction[] { openInPhotomatixPro };
		}

		/// <summary>
		/// Valid only when the file exists, its name matches PhotomatixPro.exe ignoring case, and
		/// its product version is at least the minimum.
		/// </summary>
		private bool IsValidVersionPMP(string pmpPath)
		{
			bool isValid = false;
			if (File.Exists(pmpPath) && Path.GetFileName(pmpPath).ToLower().Equals(AppExeNamePMP.ToLower()))
			{
				var version = new Version(FileVersionInfo.GetVersionInfo(pmpPath).ProductVersion);
				var minVersion = new Version(MinRequestedVersionPMP);

				isValid = (version.CompareTo(minVersion) >= 0);
			}
			return isValid;
		}

		/// <summary>
		/// Looks first in the folder saved in PluginRegistry, then in the default Program Files
		/// folder, and finally lets the user browse. Returns null if the user cancels either the
		/// prompt or the file dialog.
		/// </summary>
		private string GetPhotomatixClientPath()
		{
			string appFolder = PluginRegistry.PhotomatixProPath;
			string appPath = Path.Combine(appFolder, AppExeNamePMP);
			if (String.IsNullOrEmpty(appFolder) || (!IsValidVersionPMP(appPath)))
			{
				appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
										AppFolderNamePMP);
				appPath = Path.Combine(appFolder, AppExeNamePMP);
				bool valid = IsValidVersionPMP(appPath);
				if (!valid)
				{
					DialogResult result = MessageBox.Show("If you have installed Photomatix Pro " + MinRequestedVersionPMP +
						" or higher on your computer, click on 'OK' to browse and select the 'PhotomatixPro.exe' file located in the folder where you installed Photomatix Pro." +
						"\nOtherwise, please download the latest version of Photomatix Pro from www.RallaNo.com.",
						"Could not find Photomatix Pro program compatible with this Plugin",
						MessageBoxButtons.OKCancel,
						MessageBoxIcon.Asterisk,
						MessageBoxDefaultButton.Button1,
						MessageBoxOptions.DefaultDesktopOnly);
					if (result == DialogResult.Cancel)
						return null;
					// Repeats the browse dialog until the chosen file passes IsValidVersionPMP or
					// the user cancels.
					while (!valid)
					{
						// The lambda writes back into the captured appPath and result, which the
						// loop reads after Join.
						ThreadStart threadStart = new ThreadStart(() =>
						{
							using (OpenFileDialog fileDialog = new OpenFileDialog())
							{
								fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
								fileDialog.Filter = "Executable files (*.exe)|*.exe";
								fileDialog.FilterIndex = 0;
								fileDialog.RestoreDirectory = false;
								fileDialog.Title = "Browse to Photomatix Pro (file PhotomatixPro.exe)";
								if (fileDialog.ShowDialog() == DialogResult.OK)
								{
									appPath = fileDialog.FileName;
								}
								else
									result = DialogResult.Cancel;
							}
							return;
						});

						var thread = new Thread(threadStart);
						// The file dialog needs a single-threaded apartment, so it runs on its own
						// STA thread, and Join blocks until the user closes it.
						thread.SetApartmentState(ApartmentState.STA);
						thread.Start();
						thread.Join();
						if (result == DialogResult.Cancel)
							return null;
						valid = IsValidVersionPMP(appPath);
						if (!valid)
						{
						    MessageBox.Show("The selected file does not seem to be Photomatix Pro version " +
								MinRequestedVersionPMP + " or higher");
						}
					}
				}
			}
			return appPath;
		}

		public PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress)
		{
			// Only the first file's extension is checked; any extension outside JPEG, TIFF, DNG
			// and PSD stops the task before the program is looked for.
			string inputExt = Path.GetExtension(argPluginTask.Files.First()).ToLowerInvariant();
			if ((inputExt != ".jpg") && (inputExt != ".jpeg") && (inputExt != ".tif") && (inputExt != ".tiff") &&
				(inputExt != ".dng") && (inputExt != ".psd"))
				throw new PluginException(String.Format("Photomatix Pro doesn't support files with {0} extension", inputExt));

			string appPath = GetPhotomatixClientPath();
			if (String.IsNullOrEmpty(appPath))
				return new PluginActionImageResult(new string[] { "" });

			// Saving the folder lets the next run find the executable at the first lookup without
			// prompting.
			photomatixProPath = Path.GetDirectoryName(appPath);
			if (photomatixProPath != PluginRegistry.PhotomatixProPath)
				PluginRegistry.PhotomatixProPath = photomatixProPath;

			PhotomatixClient photomatixProInstance = new PhotomatixClient("PhotomatixAutomation", photomatixProPath, "-fromClient");

			string outputDirectory = argPluginTask.Environment[PluginTaskEnvironmentKey.OutputDirectory];
			string outputFileName;
			int maxBitDepth;
			bool handleTonemap = true;
			// Produces the full output path, extension included, and the bit depth (8 or 16) that
			// is sent to the program below.
			GetPluginSettings(argPluginTask, outputDirectory, out outputFileName, out maxBitDepth);
			List<string> filesToDelete = new List<string>();
			bool cancel = false;
			try
			{
				if (handleTonemap)
				{
					photomatixProInstance.DoSetCmd("OutputFileName", outputFileName, true);
					photomatixProInstance.DoSetCmd("OutputFileBits", maxBitDepth, true);
					photomatixProInstance.DoSetCmd("OutputJpegQuality", 100, true);
					photomatixProInstance.DoSetCmd("CloseOnSave", "true", true);
				}

				foreach (string file in argPluginTask.Files)
				    filesToDelete.Add(file);

                photomatixProInstance.DoSetCmd("IsForC1", true, true);
				photomatixProInstance.DoSetCmd("InteractiveHDRGeneration", true, true);
				photomatixProInstance.DoSetCmd("ViewHDRImage", false, true);
				photomatixProInstance.DoSetCmd("HideMainForm", true, true);
				// The client is set to send quit when destroyed; Dispose is called on each path
				// that returns a value here.
				photomatixProInstance.SetDestructorSendsQuit(true);

				// Sends all input files for merging; the wait below blocks until the program
				// reports that its tone-mapping result was saved.
				photomatixProInstance.DoToneMapCmd(filesToDelete, true);

				if (handleTonemap)
					photomatixProInstance.DoWaitEventCmd("ToneMapping", "Save", true);
			}
			catch (HandleException ex)
			{
				throw new PluginException(string.Format("Error communicating with Photomatix: {0}", ex.Message));
			}
			catch (CommandException cex)
			{
				// A command that fails with the text CANCEL is treated as the user backing out
				// rather than as an error.
				if (cex.Message == "CANCEL")
				{
					cancel = true;
				}
				else
					throw new PluginException(string.Format("FAIL: {0}", cex.Message));
			}

			// On success the returned path is the name computed in GetPluginSettings, which the
			// program was told to save to.
			if (handleTonemap && !cancel)
            {
				photomatixProInstance.Dispose();
				return new PluginActionImageResult(new string[] { outputFileName });
			}

			// After a cancel, the input files handed over by the host are removed; any failure
			// while deleting is ignored so that the empty result is still returned.
			try
			{
				if (handleTonemap)
				{
					foreach (string file in filesToDelete)
					{
						if (File.Exists(file))
							File.Delete(file);
					}
				}
			}
			catch (Exception)
			{

			}
			photomatixProInstance.Dispose();

			return new PluginActionImageResult(new string[] { "" });
		}

		/// <summary>
		/// Derives the output path from the task settings: a base name, an optional suffix, then
		/// the extension and bit depth chosen by format, with a number added if the file exists.
		/// </summary>
		private void GetPluginSettings(FileHandlingPluginTask argPluginTask, string outputDirectory,
			out string outputFileName, out int bitDepth)
		{
			string inputFiles = "";
			foreach (string ws in argPluginTask.Files)
			{
				inputFiles += "\u0001" + ws;
			}
			// Each input becomes its name without extension inside the output directory, so
			// combined names are built from full output paths.
			string[] inputFileNames = argPluginTask.Files.ToArray();
			for (int i = 0; i < inputFileNames.Length; i++)
				inputFileNames[i] = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(inputFileNames[i]));
			outputFileName = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(inputFileNames[0]));

			object selectedValue;

			if (argPluginTask.Settings.TryGetValue("file-name", out selectedValue))
			{
				string fileNameOption = selectedValue.ToString();
				if (fileNameOption == "file-name-combined")
				{
					outputFileName = GetCombinedFileName(inputFileNames);
				}
				else if ((fileNameOption == "file-name-custom") &&
					argPluginTask.Settings.TryGetValue("file-name-custom-text", out selectedValue))
				{
					string customFileName = selectedValue.ToString();
					if (customFileName.Length > 0)
					{
						outputFileName = Path.Combine(outputDirectory, customFileName);
					}
				}
			}
			// The suffix goes after the base name and before any extension or collision number.
			if (argPluginTask.Settings.TryGetValue("file-name-suffix", out selectedValue))
			{
				outputFileName = outputFileName + selectedValue.ToString();
			}

			// JPEG at 8 bits is the default when no format was chosen.
			bitDepth = 8;
			string fileOutExt = ".jpg";
			if (argPluginTask.Settings.TryGetValue("output-format", out selectedValue))
			{
				string outputFormatOption = selectedValue.ToString();
				if ((outputFormatOption == "output-format-tiff8") || (outputFormatOption == "output-format-tiff16"))
				{
					fileOutExt = ".tif";
					bitDepth = (outputFormatOption == "output-format-tiff16") ? 16 : 8;
				}
			}

			// Avoids overwriting a file: if ...IMG_0012_HDR.tif exists, ..._HDR_1.tif is tried,
			// then _2 and so on until a free name is found.
			if (File.Exists(outputFileName + fileOutExt))
			{
				int i = 1;
				string testFilename;
				while (File.Exists(testFilename = String.Format("{0}_{1}{2}", outputFileName, i, fileOutExt)))
				{
					i++;
				}
				outputFileName = testFilename;
			}
			else
				outputFileName = outputFileName + fileOutExt;
		}
	}
}
