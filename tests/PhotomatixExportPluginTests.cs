using PhaseOne.Plugin;
using Photomatix.ExportPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Plugin = Photomatix.ExportPlugin.PhotomatixExportPlugin;

public class PhotomatixExportPluginTests
{
	/// <summary>
	/// A new folder is made for each test instance and is not removed afterwards.
	/// </summary>
	private readonly string photos = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

	public PhotomatixExportPluginTests()
	{
		// As the host does: the plug-in's folder is the current directory; Photomatix Pro's stand-in is built beside it
		Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
		// The variable is process-wide, so a cancelling test would otherwise make every later run
		// cancel too.
		Environment.SetEnvironmentVariable("PHOTOMATIXPRO_CANCEL", null);
		new Plugin();
		PluginRegistry.PhotomatixProPath = Environment.CurrentDirectory;
		PluginRegistry.FileNamingScheme = 0;
		PluginRegistry.OutputFileFormat = 0;
		// The settings live under the current user's registry key and outlast each test, so they
		// are put back to their first entries here.
		PluginRegistry.CustomSuffix = "";
	}

	private string[] Photos(params string[] argNames)
	{
		foreach (string name in argNames)
			File.WriteAllText(Path.Combine(photos, name), name);
		return argNames.Select(n => Path.Combine(photos, n)).ToArray();
	}

	private static Dictionary<string, object> Settings(Plugin argPlugin, PluginAction argAction)
	{
		// Single throws unless the plug-in returns exactly one settings group; the map goes from
		// element id to preset value.
		return argPlugin.GetSettings(argAction, new Dictionary<string, object>()).Single().Elements.ToDictionary(e => e.Id, e => e.Value);
	}

	// Runs the action on the files as the host does, with the given settings
	private static string[] Run(Plugin argPlugin, string[] argFiles, params string[] argSettings)
	{
		// The info always claims .jpg files, whatever their real extensions, with the count equal
		// to the number of files.
		PluginAction action = argPlugin.GetEditingActions(new Dictionary<string, int> { { ".jpg", argFiles.Length } }).Single();
		FileHandlingPluginTask task = argPlugin.GetTasks(action, argFiles).Single();
		// The results are expected beside the first photo, so that photo's folder is given as the
		// output directory.
		task.Environment[PluginTaskEnvironmentKey.OutputDirectory] = Path.GetDirectoryName(argFiles[0]);
		foreach (string setting in argSettings)
			task.Settings[setting.Split('=')[0]] = setting.Split('=')[1];
		string[] result = argPlugin.StartEditingTask(task, null).Files;
		WaitForPhotomatixToEnd();
		return result;
	}

	// A new Photomatix Pro could attach to the pipe of one still closing: under Mono the pipe is a socket file, removed when it closes
	private static void WaitForPhotomatixToEnd()
	{
		// If the socket file is still there after 30000 ms, the assertion fails the test.
		Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_PhotomatixAutomation")), 30000));
	}

	[Fact]
	public void LoadMakesTheActionWithItsIcon()
	{
		// The icon is still expected, even though the current directory is now the photo folder
		// and not the plug-in's.
		Environment.CurrentDirectory = photos;
		PluginAction action = new Plugin().GetEditingActions(new Dictionary<string, int> { { ".jpg", 2 } }).Single();
		Assert.Equal("Merge to HDR with Photomatix Pro", action.Name);
		Assert.NotNull(action.Image);
	}

	[Fact]
	public void OpenWithOffersTheSameAction()
	{
		Plugin plugin = new Plugin();
		// Both lists must hold the very same PluginAction object, not just an equal one.
		Assert.Same(plugin.GetEditingActions(new Dictionary<string, int>()).Single(), plugin.GetOpenWithActions(new Dictionary<string, int>(), default(OpenWithPluginRole)).Single());
	}

	[Fact]
	public void SettingsShowFileNameOnlyForSeveralFilesAndPresetSavedValues()
	{
		PluginRegistry.FileNamingScheme = 1;
		PluginRegistry.OutputFileFormat = 2;
		PluginRegistry.CustomSuffix = "_hdr";
		Plugin plugin = new Plugin();
		// With one file, only the suffix and the format are offered.
		PluginAction action = plugin.GetEditingActions(new Dictionary<string, int> { { ".jpg", 1 } }).Single();
		Assert.Equal(new[] { "file-name-suffix", "output-format" }, Settings(plugin, action).Keys);
		// A second call, with two files, changes what the earlier action's settings show, so
		// file-name then appears.
		plugin.GetEditingActions(new Dictionary<string, int> { { ".jpg", 1 }, { ".tif", 1 } });
		Dictionary<string, object> settings = Settings(plugin, action);
		Assert.Equal(new[] { "file-name", "file-name-suffix", "output-format" }, settings.Keys);
		// The saved indexes 1 and 2 come back as these option ids, because ListOption.ToString
		// gives the id.
		Assert.Equal(new object[] { "file-name-of-first", "_hdr", "output-format-tiff16" }, settings.Values.Select(v => v.ToString()));
	}

	[Fact]
	public void SettingsAreRememberedForANewInstance()
	{
		Plugin plugin = new Plugin();
		PluginAction action = plugin.GetEditingActions(new Dictionary<string, int> { { ".jpg", 3 } }).Single();
		Dictionary<string, object> values = new Dictionary<string, object> { { "file-name", "file-name-of-first" }, { "output-format", "output-format-tiff8" } };
		plugin.UpdateSettings(action, values, "file-name-suffix", "_merged");
		// After validation the values are expected to be saved: a fresh plug-in presets them, and
		// ReimportToC1 is set.
		plugin.ValidateSettings(action, values);
		plugin = new Plugin();
		plugin.GetEditingActions(new Dictionary<string, int> { { ".jpg", 3 } });
		Assert.Equal(new object[] { "file-name-of-first", "_merged", "output-format-tiff8" }, Settings(plugin, action).Values.Select(v => v.ToString()));
		Assert.True(PluginRegistry.ReimportToC1);
	}

	[Fact]
	public void VariantsAreProcessedToTiffHidden()
	{
		Plugin plugin = new Plugin();
		// A null action is accepted by both processing calls.
		IDictionary<string, object> processing = plugin.GetProcessingSettingsForAction(null);
		Assert.Equal(ProcessSettings.COProcessFileFormat.FormatTIFF, processing["fileFormat"]);
		Assert.Equal(true, processing["includeAnnotations"]);
		Assert.Equal(ProcessSettings.COProcessMetadataIncludeKeywords.StandardsCompliant, processing["includeKeywordsMetadata"]);
		Assert.Equal(ProcessSettings.COProcessScaleMethod.Resample, processing["scaleMethod"]);
		Assert.Equal(ProcessingSettingsVisibility.Hidden, plugin.GetProcessingSettingsVisibilityForAction(null));
	}

	[Fact]
	public void OneTaskForAllFiles()
	{
		string[] files = Photos("a.jpg", "b.jpg", "c.jpg");
		// The single task keeps the files in the order given.
		Assert.Equal(files, new Plugin().GetTasks(null, files).Single().Files);
	}

	[Fact]
	public void MergeSavesTheResultBesideThePhotos()
	{
		string[] files = Photos("IMG_0101.jpg", "IMG_0102.jpg");
		string[] result = Run(new Plugin(), files, "file-name=file-name-combined", "file-name-suffix=_hdr", "output-format=output-format-tiff16");
		// IMG_0101 and IMG_0102 combine to IMG_0101_2, then _hdr is added, and TIFF 16 gives .tif.
		Assert.Equal(new[] { Path.Combine(photos, "IMG_0101_2_hdr.tif") }, result);
		Assert.Equal("IMG_0101.jpg", File.ReadAllText(result[0]));
		// With no file-name or suffix setting and upper-case extensions, the result is named after
		// the first file and still ends in .tif.
		Assert.Equal(new[] { Path.Combine(photos, "DSC_1.tif") }, Run(new Plugin(), Photos("DSC_1.JPG", "DSC_2.TIFF"), "output-format=output-format-tiff8"));
	}

	[Fact]
	public void MergeBesideAnExistingResultNumbersTheName()
	{
		string[] files = Photos("IMG_0101.tif", "IMG_0102.tif", "IMG_0101.jpg");
		// The first format index gives .jpg, as the expected name shows, so the taken name
		// IMG_0101.jpg becomes IMG_0101_1.jpg.
		Assert.Equal(new[] { Path.Combine(photos, "IMG_0101_1.jpg") }, Run(new Plugin(), files.Take(2).ToArray()));
	}

	[Fact]
	public void CancelInPhotomatixDeletesTheProcessedFiles()
	{
		string[] files = Photos("IMG_0101.jpg", "IMG_0102.jpg");
		Environment.SetEnvironmentVariable("PHOTOMATIXPRO_CANCEL", "1");
		// On a cancel the result is a single empty name.
		Assert.Equal(new[] { "" }, Run(new Plugin(), files));
		// The photos themselves are the task's files here, so deleting the processed files leaves
		// the folder empty.
		Assert.Empty(Directory.GetFiles(photos));
	}

	[Fact]
	public void ErrorsBecomePluginExceptions()
	{
		string[] files = Photos("IMG_0101.png", "IMG_0102.jpg");
		// The .png file is refused with this message.
		Assert.Equal("Photomatix Pro doesn't support files with .png extension", Assert.Throws<PluginException>(() => Run(new Plugin(), files)).Message);
		string missing = Path.Combine(photos, "missing.jpg");
		Assert.Equal("FAIL: File not found: " + missing, Assert.Throws<PluginException>(() => Run(new Plugin(), new[] { files[1], missing })).Message);
		// The plug-in drops its client after the error: once collected, the pipe closes and the stand-in ends
		GC.Collect();
		// Finalizers have to run before the pipe is released.
		GC.WaitForPendingFinalizers();
		WaitForPhotomatixToEnd();
	}

	[Fact]
	public void CombinedFileNames()
	{
		Plugin plugin = new Plugin();
		// Duplicate names give the name once.
		Assert.Equal("IMG_0101", plugin.GetCombinedFileName(new[] { "IMG_0101", "IMG_0101" }));
		// From 0103, 0101 and 0102 the shared part is kept, and the other endings follow in sorted
		// order.
		Assert.Equal("IMG_0101_2_3", plugin.GetCombinedFileName(new[] { "IMG_0103", "IMG_0101", "IMG_0102" }));
		// A name that doesn't fit the pattern is counted as And1more.
		Assert.Equal("IMG_0101And1more", plugin.GetCombinedFileName(new[] { "IMG_0101", "IMG_0101 sky and sea" }));
		// Eight numbered names give the first name and And7more.
		Assert.Equal("IMG_0101And7more", plugin.GetCombinedFileName(Enumerable.Range(1, 8).Select(i => "IMG_010" + i).ToArray()));
		// Of two names that share nothing, dawn is the one named.
		Assert.Equal("dawnAnd1more", plugin.GetCombinedFileName(new[] { "sky", "dawn" }));
	}
}
