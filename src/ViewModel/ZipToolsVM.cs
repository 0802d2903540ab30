namespace AutoUpgrade.ViewModel {

	using AutoUpgrade.Entities;
	using AutoUpgrade.Utils;
	using Nova.Codec.KeyCodec;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Windows;
	using System.Windows.Forms;
	using System.Windows.Input;

	public class ZipToolsVM : ViewModelBase {

		/// <summary>
		/// Defaults to a folder under the roaming application data directory.
		/// </summary>
		private string packagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Nova Star\SyveTra\Bin");
		public string PackagePath {
			get => packagePath;
			set => this.SetProperty(ref packagePath, value, null);
		}

		private RelayCommand selectPackageCmd;
		public ICommand SelectPackageCmd {
			get {
				if (this.selectPackageCmd == null) {
					this.selectPackageCmd = new RelayCommand(this.PerformSelectPackageCmd);
				}

				return selectPackageCmd;
			}
		}
		private void PerformSelectPackageCmd(object commandParameter) {
			var fb = new FolderBrowserDialog();
			if (!string.IsNullOrEmpty(PackagePath)) {
				fb.SelectedPath = PackagePath;
			}
			if (fb.ShowDialog() == DialogResult.OK) {
				PackagePath = fb.SelectedPath;
			}
		}

		private double processValue = 0;
		public double ProcessValue {
			get => this.processValue;
			set => this.SetProperty(ref this.processValue, value, null);
		}

		private RelayCommand zipPackage;
		public ICommand ZipPackage {
			get {
				if (this.zipPackage == null) {
					this.zipPackage = new RelayCommand(this.PerformZipPackage);
				}

				return zipPackage;
			}
		}
		private void PerformZipPackage(object commandParameter) {
			if (string.IsNullOrEmpty(PackagePath) || !Directory.Exists(PackagePath)) {
				Controls.CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("SelectPackDir", "请选择安装包目录！"));
				return;
			}
			if (string.IsNullOrEmpty(TargetPath)) {
				Controls.CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("SelectExpDir", "请选择存储路径！"));
				return;
			}
			// The packing is queued on the UI dispatcher, so it runs on the UI thread after this
			// handler returns.
			System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
				GridEnable = false;
				var allFiles = Directory.GetFiles(PackagePath, "*.*", System.IO.SearchOption.AllDirectories);
				var dirName = string.Empty;
				if (IsSoftWare) {
					var copyFile = allFiles.FirstOrDefault(r => r.EndsWith("CopyRight.xml"));
					if (string.IsNullOrEmpty(copyFile)) {
						Controls.CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("VerNotFound", "未找到软件版本信息文件!"));
						GridEnable = true;
						CommonMethod.GCMemary();
						Message = LanguageHelper.GetLanguageResource("PackageFailed", "打包失败！");
						return;
					}
					var softInfo = new CopyRightInfo();
					if (XmlHelper.DeSerializeData(copyFile, ref softInfo)) {
						dirName = softInfo.SoftName + "_" + softInfo.Version + ".zip";
					}
					else {
						Controls.CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("ParseVerionFailed", "软件版本文件解析失败!"));
						GridEnable = true;
						CommonMethod.GCMemary();
						Message = LanguageHelper.GetLanguageResource("PackageFailed", "打包失败！");
						return;
					}
				}
				else {
					// C:\Out\Pkg gives Pkg.zip; a path ending in a backslash yields just ".zip".
					dirName = PackagePath.Split('\\').Last() + ".zip";
				}
				var newFilePath = string.Empty;
				if (!string.IsNullOrEmpty(dirName)) {
					newFilePath = Path.Combine(TargetPath, dirName);
					// An existing zip with the same name is deleted before being rebuilt.
					if (File.Exists(newFilePath)) {
						File.Delete(newFilePath);
					}
				}
				// The count includes .log files that are skipped later, so with 2 logs among 50
				// files the scan ends at 48 × 96 / 50 = 92.16.
				var totalCount = allFiles.Count();
				var infos = new List<PackageFileInfo>();
				var fileBuffers = new Dictionary<string, byte[]>();
				var index = 0;
				foreach (var item in allFiles) {
					if (Path.GetExtension(item).ToLower() == ".log") {
						continue;
					}

					var fileInfo = new FileInfo(item);
					// Relative path with a leading backslash, such as \Bin\App.exe, used both as
					// the manifest FilePath and the zip key; UpgradeSoftZipVM appends it to its
					// install root.
					var shprt = item.Replace(PackagePath, string.Empty);
					var fileVersion = FileVersionInfo.GetVersionInfo(item).FileVersion;
					infos.Add(new PackageFileInfo() {
						FileName = fileInfo.Name,
						FilePath = shprt,
						FileSize = fileInfo.Length,
						LastChangeTime = fileInfo.LastWriteTime,
						Version = fileVersion,
						MD5 = CommonMethod.GetMD5ByMD5CryptoService(item)
					});
					// The scan fills 0–96%, the manifest sets 98, and the finished zip sets 100.
					ProcessValue = (++index) * 96.0 / totalCount;
					Message = LanguageHelper.GetLanguageResource("Processing", "正在处理:") + shprt;
					fileBuffers.Add(shprt, File.ReadAllBytes(item));
					CommonMethod.Delay(20, 5);
				}
				Message = LanguageHelper.GetLanguageResource("Compressing", "开始压缩... ...");
				if (IsSoftWare) {
					var xml = XmlHelper.SerializeData(infos);
					var encXml = new byte[] { };
					DataFileKeyCodec.EncryptData(xml, ref encXml);
					// The manifest lists only scanned files and replaces any packaged file already
					// at this key.
					fileBuffers[@"\Bin\SoftFileList.xml"] = encXml;
					Message = LanguageHelper.GetLanguageResource("Processing", "正在处理:") + "/Bin/SoftFileList.xml";
					ProcessValue = 98;
				}
				ZipHelper.ZipFiles(newFilePath, fileBuffers, "", 0);
				ProcessValue = 100;
				fileBuffers.Clear();
				CommonMethod.Delay(100, 10);
				infos.Clear();
				Controls.CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("FilePackComp", "文件打包完成!"));
				GridEnable = true;
				CommonMethod.GCMemary();
				Message = LanguageHelper.GetLanguageResource("PackageSuccess", "打包成功！");
			}));
		}

		private RelayCommand selectTargetCmd;
		public ICommand SelectTargetCmd {
			get {
				if (this.selectTargetCmd == null) {
					this.selectTargetCmd = new RelayCommand(this.PerformSelectTargetCmd);
				}

				return selectTargetCmd;
			}
		}

		private void PerformSelectTargetCmd(object commandParameter) {
			var fb = new FolderBrowserDialog();
			if (!string.IsNullOrEmpty(TargetPath)) {
				fb.SelectedPath = TargetPath;
			}
			if (fb.ShowDialog() == DialogResult.OK) {
				TargetPath = fb.SelectedPath;
			}
		}

		/// <summary>
		/// Defaults to the desktop.
		/// </summary>
		private string targetPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		public string TargetPath {
			get => this.targetPath;
			set => this.SetProperty(ref this.targetPath, value, null);
		}
		private bool isSoftWare = true;
		public bool IsSoftWare {
			get => this.isSoftWare;
			set => this.SetProperty(ref this.isSoftWare, value, null);
		}

		private bool gridEnable = true;
		public bool GridEnable {
			get => gridEnable;
			set => this.SetProperty(ref this.gridEnable, value, null);
		}

		private string message;
		public string Message {
			get => message;
			set => this.SetProperty(ref message, value, null);
		}
	}
}
