/*
 * Shows a message in a blocking standard box, captioned with the application name.
 */
namespace AutoUpgrade.Controls {
	using System.Windows;

	public static class CustomerMessageBox {
		public static void ShowDialog(string message) {
			MessageBox.Show(message, "AutoUpgrade");
		}
	}
}
