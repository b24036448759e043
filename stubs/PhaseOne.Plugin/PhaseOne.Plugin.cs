// Stand-in for Capture One's plug-in SDK (PhaseOne.Plugin), which no registry serves:
// plain data holders and interfaces, written from the plug-in's own calls and what the host stand-in reads.
using System;
using System.Collections.Generic;

namespace PhaseOne.Plugin
{
	public interface IEditingPlugin
	{
		IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo);
		IEnumerable<PluginAction> GetOpenWithActions(IDictionary<string, int> argInfo, OpenWithPluginRole argRole);
		PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress);
	}

	public interface IFileHandlingPlugin
	{
		IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles);
	}

	public interface IActionSettings
	{
		IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues);
		bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue);
		ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings);
	}

	public interface IVariantProcessing
	{
		IDictionary<string, object> GetProcessingSettingsForAction(PluginAction argAction);
		ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction);
	}

	public delegate void ReportProgress(double argProgress);

	public enum OpenWithPluginRole
	{
	}

	public enum ProcessingSettingsVisibility
	{
		Hidden
	}

	public enum PluginTaskEnvironmentKey
	{
		OutputDirectory
	}

	public static class ProcessSettings
	{
		public enum COProcessFileFormat
		{
			FormatTIFF
		}

		public enum COProcessMetadataIncludeKeywords
		{
			StandardsCompliant
		}

		public enum COProcessScaleMethod
		{
			Resample
		}
	}

	public class PluginAction
	{
		public PluginAction(string argName, string argId)
		{
			Name = argName;
			Id = argId;
		}

		public string Name { get; }
		public string Id { get; }
		public object Image { get; set; }
	}

	public class FileHandlingPluginTask
	{
		public FileHandlingPluginTask(Guid argId, PluginAction argAction, IEnumerable<string> argFiles)
		{
			Id = argId;
			Action = argAction;
			Files = argFiles;
		}

		public Guid Id { get; }
		public PluginAction Action { get; }
		public IEnumerable<string> Files { get; }
		public IDictionary<PluginTaskEnvironmentKey, string> Environment { get; } = new Dictionary<PluginTaskEnvironmentKey, string>();
		public IDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
	}

	public class PluginActionImageResult
	{
		public PluginActionImageResult(string[] argFiles)
		{
			Files = argFiles;
		}

		public string[] Files { get; }
	}

	public class ElementsGroup
	{
		public ElementsGroup(string argId, string argName, Element[] argElements)
		{
			Id = argId;
			Name = argName;
			Elements = argElements;
		}

		public string Id { get; }
		public string Name { get; }
		public Element[] Elements { get; }
	}

	public class Element
	{
		public Element(string argId, string argName)
		{
			Id = argId;
			Name = argName;
		}

		public string Id { get; }
		public string Name { get; }
		public object Value { get; set; }
	}

	public class TextItem : Element
	{
		public TextItem(string argId, string argName) : base(argId, argName)
		{
		}
	}

	public class ListItem : Element
	{
		public ListItem(string argId, string argName, ListOption[] argEntries) : base(argId, argName)
		{
			Entries = argEntries;
		}

		public IEnumerable<ListOption> Entries { get; }
	}

	// ToString gives the option's id: the value that the host hands back for a list.
	public class ListOption : Element
	{
		public ListOption(string argId, string argName) : base(argId, argName)
		{
		}

		public override string ToString()
		{
			return Id;
		}
	}

	public class ValidationResult
	{
	}

	public class PluginException : Exception
	{
		public PluginException(string argMessage) : base(argMessage)
		{
		}
	}
}
