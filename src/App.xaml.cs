/*
 * Configures log4net from the application's config file without watching it for changes, and lets
 * code end the application with a chosen exit code.
 */
[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace AutoUpgrade {
	using System.Windows;

	public partial class App : Application {
		/// <summary>
		/// 以 exitCode 结束程序
		/// </summary>
		public static new void Exit(int exitCode) {
			// Shutdown makes exitCode the process exit code, rather than the default zero.
			Current.Shutdown(exitCode);
		}
	}
}
