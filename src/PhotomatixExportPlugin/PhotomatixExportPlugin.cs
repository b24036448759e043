/*
 * Declares a private label enum with four display states, starting at zero.
 */
namespace PhotomatixExportPlugin
{
	public class PhotomatixExportPlugin
	{
		private enum Label
		{
			ShowNothing = 0,
			ShowLoginOk,
			ShowLoginFailed,
			ShowLogoutOk
		}
	}
}
