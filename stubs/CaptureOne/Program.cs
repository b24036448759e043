// Stand-in for Capture One, the host program, which is not rebuilt: it plays the host's part for the plug-in and no more.
// Usage: CaptureOne.exe image... [id=value...], for example output-format=output-format-tiff16 file-name-suffix=_hdr
using PhaseOne.Plugin;
using Plugin = Photomatix.ExportPlugin.PhotomatixExportPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CaptureOne
{
	static class Program
	{
		static int Main(string[] argArgs)
		{
			string[] images = argArgs.Where(a => !a.Contains("=")).Select(Path.GetFullPath).ToArray();
			Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
			Plugin plugin = new Plugin();

			Dictionary<string, int> info = images.GroupBy(Path.GetExtension).ToDictionary(g => g.Key, g => g.Count());
			PluginAction action = plugin.GetEditingActions(info).First();
			Console.WriteLine("Action: " + action.Name);

			Dictionary<string, object> values = new Dictionary<string, object>();
			foreach (ElementsGroup group in plugin.GetSettings(action, values))
				foreach (Element element in group.Elements)
				{
					values[element.Id] = element.Value;
					ListItem list = element as ListItem;
					Console.WriteLine("{0} / {1} ({2}) = {3}{4}", group.Name, element.Name, element.Id, element.Value,
						list == null ? "" : " of " + String.Join(", ", list.Entries));
				}
			foreach (string setting in argArgs.Where(a => a.Contains("=")))
			{
				string[] pair = setting.Split(new char[] { '=' }, 2);
				values[pair[0]] = pair[1];
				plugin.UpdateSettings(action, values, pair[0], pair[1]);
			}
			plugin.ValidateSettings(action, values);

			Console.WriteLine("Processing: {0}", plugin.GetProcessingSettingsVisibilityForAction(action));
			foreach (KeyValuePair<string, object> setting in plugin.GetProcessingSettingsForAction(action))
				Console.WriteLine("  {0} = {1}", setting.Key, setting.Value);
			// The variants here are the input images copied unchanged into a fresh temp folder,
			// and the processing settings are only printed; Capture One would render the variants
			// with those settings.
			string variantsFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			List<string> variants = new List<string>();
			foreach (string image in images)
			{
				variants.Add(Path.Combine(variantsFolder, Path.GetFileName(image)));
				File.Copy(image, variants.Last());
			}

			foreach (FileHandlingPluginTask task in plugin.GetTasks(action, variants))
			{
				task.Environment[PluginTaskEnvironmentKey.OutputDirectory] = Path.GetDirectoryName(images[0]);
				foreach (KeyValuePair<string, object> setting in values)
					task.Settings[setting.Key] = setting.Value;
				try
				{
					PluginActionImageResult result = plugin.StartEditingTask(task, null);
					Console.WriteLine("Import: " + String.Join(", ", result.Files));
				}
				catch (PluginException ex)
				{
					Console.WriteLine(ex.Message);
					return 1;
				}
			}
			return 0;
		}
	}
}
