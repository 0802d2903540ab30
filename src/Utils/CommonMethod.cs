/*
 * Helpers used around an upgrade: hashing files, listing a folder's files with their metadata,
 * waiting while the window keeps painting, forcing a garbage collection, and stopping or starting
 * the program named by the SoftExePath app setting. CaculatorFileInfos hashes every file through
 * GetMD5ByMD5CryptoService. ExitProcess and StartProcess read SoftExePath again on each call.
 */
namespace AutoUpgrade.Utils {
	using AutoUpgrade.Entities;
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Windows.Threading;

	public static class CommonMethod {

		/// <summary>
		/// 被升级的程序，相对于安装目录的路径
		/// </summary>
		private static string SoftExePath => ConfigurationManager.AppSettings["SoftExePath"];

		public static string GetMD5ByMD5CryptoService(string filePath) {
			using (var md5 = new MD5CryptoServiceProvider()) {
				using (var fs = File.OpenRead(filePath)) {
					// BitConverter gives uppercase hex pairs joined by dashes, so removing the
					// dashes leaves 32 uppercase hex characters.
					return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
				}
			}
		}

		public static List<PackageFileInfo> CaculatorFileInfos(string dir) {
			return Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Select(item => {
				var fileInfo = new FileInfo(item);
				// FilePath is the full path with every occurrence of dir removed. For dir C:\p and
				// file C:\p\Bin\b.dll it is \Bin\b.dll, the leading-backslash form that ZipHelper
				// keys use. This only works when dir has no trailing separator.
				return new PackageFileInfo() {
					FileName = fileInfo.Name,
					FilePath = item.Replace(dir, string.Empty),
					FileSize = fileInfo.Length,
					LastChangeTime = fileInfo.LastWriteTime,
					Version = FileVersionInfo.GetVersionInfo(item).FileVersion,
					MD5 = GetMD5ByMD5CryptoService(item)
				};
			}).ToList();
		}

		/// <summary>
		/// 等待milliseconds毫秒，每interval毫秒让界面线程处理一次绘制
		/// </summary>
		public static void Delay(int milliseconds, int interval) {
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end) {
				// Invoking an empty action at Background priority returns only after the
				// dispatcher has run its queued higher-priority work, such as rendering and input,
				// so the window keeps repainting during the wait.
				Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
				Thread.Sleep(interval);
			}
		}

		public static void GCMemary() {
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public static int GetBufferCache() {
			return 4096;
		}

		public static void ExitProcess() {
			var self = Process.GetCurrentProcess().Id;
			// Skips this process by id, so a matching name cannot kill the caller. WaitForExit
			// makes sure each match has ended before the method returns.
			foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SoftExePath)).Where(r => r.Id != self)) {
				p.Kill();
				p.WaitForExit();
			}
		}

		public static void StartProcess(string softDir) {
			var exe = Path.Combine(softDir, SoftExePath);
			// The working directory is set to the exe's own folder, so relative paths in the
			// started program resolve there.
			Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
		}
	}
}
