using Microsoft.Win32;
using System.Reflection;

namespace Photomatix.ExportPlugin
{
	// Keeps the plug-in's settings between runs under HKEY_CURRENT_USER\Software\<name of the plug-in's assembly>.
	public static class PluginRegistry
	{
		private static RegistryKey settingsKey;

		public static void Initialize(Assembly argAssembly)
		{
			// Must run before any property is used, or settingsKey is null. Opens the key,
			// creating it on first run.
			settingsKey = Registry.CurrentUser.CreateSubKey(@"Software\" + argAssembly.GetName().Name);
		}

		// Index into the File Name list
		public static int FileNamingScheme
		{
			get { return (int)settingsKey.GetValue("FileNamingScheme", 0); }
			set { settingsKey.SetValue("FileNamingScheme", value); }
		}

		// Index into the Format list
		public static int OutputFileFormat
		{
			get { return (int)settingsKey.GetValue("OutputFileFormat", 0); }
			set { settingsKey.SetValue("OutputFileFormat", value); }
		}

		public static string CustomSuffix
		{
			get { return (string)settingsKey.GetValue("CustomSuffix", ""); }
			// SetValue rejects null, so null is kept as an empty string.
			set { settingsKey.SetValue("CustomSuffix", value ?? ""); }
		}

		public static bool ReimportToC1
		{
			get { return (int)settingsKey.GetValue("ReimportToC1", 0) != 0; }
			// Kept as a 0/1 DWORD, since the registry has no boolean type.
			set { settingsKey.SetValue("ReimportToC1", value ? 1 : 0); }
		}

		// Folder of PhotomatixPro.exe
		public static string PhotomatixProPath
		{
			get { return (string)settingsKey.GetValue("PhotomatixProPath", ""); }
			set { settingsKey.SetValue("PhotomatixProPath", value ?? ""); }
		}
	}
}
