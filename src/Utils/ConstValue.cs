/*
 * Holds a fixed backup location under the user's local application data folder, computed once when
 * the class is first used.
 */
namespace AutoUpgrade.Utils {
	using System;
	using System.IO;

	public static class ConstValue {
		/// <summary>
		/// 升级前备份安装目录的位置，在安装目录之外
		/// </summary>
		public static readonly string SOFTWARE_BACKUP = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoUpgrade", "Backup");
	}
}
