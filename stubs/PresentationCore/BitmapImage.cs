// Stand-in for WPF's PresentationCore, which doesn't run under Mono: only the BitmapImage members the plug-in calls. It decodes nothing.
using System.IO;

namespace System.Windows.Media.Imaging
{
	public class BitmapImage
	{
		public Stream StreamSource { get; set; }

		public void BeginInit()
		{
		}

		/// <summary>
		/// Decodes nothing, unlike WPF, where EndInit loads the image from StreamSource.
		/// </summary>
		public void EndInit()
		{
		}
	}
}
