/*
 * Packs a map of relative paths to bytes into a zip file, and reads a zip stream back into the
 * same kind of map. Keys like \Bin\a.dll and entry names like Bin/a.dll are translated into each
 * other in both directions, so a round trip returns the original keys.
 */
namespace AutoUpgrade.Utils {
	using ICSharpCode.SharpZipLib.Zip;
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// 压缩包内的条目名为 "Bin/a.dll"，对外的键为 @"\Bin\a.dll"
	/// </summary>
	public static class ZipHelper {

		public static void ZipFiles(string zipFile, Dictionary<string, byte[]> files, string password, int level) {
			using (var zip = new ZipOutputStream(File.Create(zipFile))) {
				zip.SetLevel(level);
				// A null or empty password writes unencrypted entries.
				if (!string.IsNullOrEmpty(password)) {
					zip.Password = password;
				}
				foreach (var item in files) {
					// For example, \Bin\a.dll becomes Bin/a.dll.
					zip.PutNextEntry(new ZipEntry(item.Key.Replace('\\', '/').TrimStart('/')));
					zip.Write(item.Value, 0, item.Value.Length);
				}
			}
		}

		public static Dictionary<string, byte[]> UnZip(Stream stream) {
			try {
				var files = new Dictionary<string, byte[]>();
				using (var zip = new ZipFile(stream)) {
					foreach (ZipEntry entry in zip) {
						if (entry.IsFile) {
							using (var s = zip.GetInputStream(entry)) {
								// Directory entries are skipped. A duplicate name makes Add throw,
								// and the catch then turns that into null.
								files.Add("\\" + entry.Name.Replace('/', '\\'), HttpHelper.ReadFully(s));
							}
						}
					}
				}
				return files;
			}
			catch (Exception) {
				// Null, not an empty map, marks a stream that could not be read as a zip.
				return null;
			}
		}
	}
}
