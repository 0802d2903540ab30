/*
 * Upgrades an installation from a zip package. After the user picks a zip, a background task
 * unpacks it into memory, decrypts and parses the \Bin\SoftFileList.xml manifest and compares each
 * entry with the installed files to build DiffFileInfo. The upgrade command then calls
 * CommonMethod.ExitProcess, backs up the whole install directory, writes each differing file from
 * ZipFileData into place, calls CommonMethod.StartProcess and exits. softDir, ZipFileData and
 * DiffFileInfo are filled by detection and read by the upgrade, so the upgrade depends on a
 * detection that has finished. Setting any of the five panel Visibility properties to Visible
 * collapses the other four.
 */
namespace AutoUpgrade.ViewModel {
	using AutoUpgrade.Controls;
	using AutoUpgrade.Entities;
	using AutoUpgrade.Utils;
	using log4net;
	using Microsoft.Win32;
	using Nova.Codec.KeyCodec;
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Media;

	public class UpgradeSoftZipVM : ViewModelBase {

		public int ReplaceFileCount {
			get => this.replaceFileCount;
			set => this.SetProperty(ref this.replaceFileCount, value, null);
		}

		private int replaceFileCount = 0;

		/// <summary>
		/// Percentage from 0 to 100, shared by the backup and replacement phases.
		/// </summary>
		public double CurFileIndex {
			get => this.curFileIndex;
			set => this.SetProperty(ref this.curFileIndex, value, null);
		}

		private double curFileIndex = 0;

		private Visibility showProcessVisible = Visibility.Collapsed;
		public Visibility ShowProcessVisible {
			get { return showProcessVisible; }
			set {
				this.SetProperty(ref showProcessVisible, value, null);
			}
		}
		public bool UpgradeEnable {
			get => this.upgradeEnable;
			set => this.SetProperty(ref this.upgradeEnable, value, null);
		}

		private bool upgradeEnable = false;

		private Visibility watingVisible = Visibility.Collapsed;
		public Visibility WatingVisible {
			get { return watingVisible; }
			set {
				this.SetProperty(ref watingVisible, value, null);
				// Only Visible collapses the other panels; because they are set to Collapsed, the
				// chain stops after one level.
				if (value == Visibility.Visible) {
					FileInfoVisible = Visibility.Collapsed;
					ErrorInfoVisible = Visibility.Collapsed;
					TipsVisible = Visibility.Collapsed;
					SameWithLocalVisible = Visibility.Collapsed;
				}
			}
		}

		private Visibility sameWithLocalVisible = Visibility.Collapsed;
		public Visibility SameWithLocalVisible {
			get { return sameWithLocalVisible; }
			set {
				this.SetProperty(ref sameWithLocalVisible, value, null);
				if (value == Visibility.Visible) {
					FileInfoVisible = Visibility.Collapsed;
					ErrorInfoVisible = Visibility.Collapsed;
					TipsVisible = Visibility.Collapsed;
					WatingVisible = Visibility.Collapsed;
				}
			}
		}

		private Visibility tipsVisible = Visibility.Visible;
		public Visibility TipsVisible {
			get { return tipsVisible; }
			set {
				this.SetProperty(ref tipsVisible, value, null);
				if (value == Visibility.Visible) {
					FileInfoVisible = Visibility.Collapsed;
					ErrorInfoVisible = Visibility.Collapsed;
					SameWithLocalVisible = Visibility.Collapsed;
					WatingVisible = Visibility.Collapsed;
				}
			}
		}

		public string ZipFilePath {
			get => this.zipFilePath;
			set => this.SetProperty(ref this.zipFilePath, value, null);
		}

		private string zipFilePath;

		/// <summary>
		/// Install root, set during detection and required by PerformUpgradeCmd.
		/// </summary>
		private string softDir;

		private Visibility fileInfoVisible = Visibility.Collapsed;
		public Visibility FileInfoVisible {
			get { return fileInfoVisible; }
			set {
				this.SetProperty(ref fileInfoVisible, value, null);
				if (value == Visibility.Visible) {
					TipsVisible = Visibility.Collapsed;
					ErrorInfoVisible = Visibility.Collapsed;
					SameWithLocalVisible = Visibility.Collapsed;
					WatingVisible = Visibility.Collapsed;
				}
			}
		}

		private Visibility errorInfoVisible = Visibility.Collapsed;
		public Visibility ErrorInfoVisible {
			get { return errorInfoVisible; }
			set {
				this.SetProperty(ref errorInfoVisible, value, null);
				if (value == Visibility.Visible) {
					FileInfoVisible = Visibility.Collapsed;
					TipsVisible = Visibility.Collapsed;
					SameWithLocalVisible = Visibility.Collapsed;
					WatingVisible = Visibility.Collapsed;
				}
			}
		}

		/// <summary>
		/// UpgradeFileInfo holds the manifest entries, DiffFileInfo holds the entries with no
		/// matching installed file, and ZipFileData holds the zip contents keyed by relative path
		/// with a leading backslash.
		/// </summary>
		public List<PackageFileInfo> UpgradeFileInfo = new List<PackageFileInfo>();
		public List<PackageFileInfo> DiffFileInfo = new List<PackageFileInfo>();
		public Dictionary<string, byte[]> ZipFileData = new Dictionary<string, byte[]>();

		private RelayCommand selectZipFileCommad;
		public ICommand SelectZipFileCommad {
			get {
				if (this.selectZipFileCommad == null) {
					this.selectZipFileCommad = new RelayCommand(this.PerformSelectZipFileCommad);
				}

				return selectZipFileCommad;
			}
		}

		private void PerformSelectZipFileCommad(object commandParameter) {
			// Clears the progress and previous diff before a new pick; cancelling the dialog
			// leaves ZipFileData and the panels as they were.
			ShowProcessVisible = Visibility.Collapsed;
			CurFileIndex = 0;
			DiffFileInfo.Clear();
			OpenFileDialog ofd = new OpenFileDialog {
				Filter = LanguageHelper.GetLanguageResource("ZipFile", "zip压缩文件") + "|*.zip",
				Multiselect = false,
				Title = LanguageHelper.GetLanguageResource("SelectUpPackage", "选择升级包文件")
			};
			if (ofd.ShowDialog().GetValueOrDefault()) {
				var fileName = ofd.FileName;
				WatingVisible = Visibility.Visible;
				DetectingLoaclDiffence(fileName);
			}
		}

		private void DetectingLoaclDiffence(string fileName) {
			// Runs on the thread pool. An exception thrown here ends the task without changing any
			// panel, so the waiting panel stays visible.
			Task.Factory.StartNew(() => {
				using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
					ZipFileData = ZipHelper.UnZip(stream);
				}
				// An empty or null unzip result, or a missing manifest entry, shows the error
				// panel. The key uses the leading-backslash form in which ZipToolsVM stores its
				// entries.
				if (ZipFileData == null || ZipFileData.Count == 0 || !ZipFileData.TryGetValue(@"\Bin\SoftFileList.xml", out byte[] encBuffer)) {
					ErrorInfoVisible = Visibility.Visible;
					return;
				}
				if (!DataFileKeyCodec.DecryptData(encBuffer, out byte[] fileData)) {
					ErrorInfoVisible = Visibility.Visible;
					return;
				}
				// Parsing replaces UpgradeFileInfo through the ref argument.
				if (!XmlHelper.DeSerializeData(fileData, ref UpgradeFileInfo)) {
					ErrorInfoVisible = Visibility.Visible;
					return;
				}
				// Comma-separated names, matched case-insensitively by upper-casing both sides.
				// Only FileName is compared, not the path, so an ignored name is skipped in every
				// folder.
				var igonFileNames = ConfigurationManager.AppSettings["IgnoreFileName"].ToUpper().Split(',').ToList();
				// Trailing separator handling makes this the parent of the executable's folder;
				// for example, a base of C:\Soft\Bin\ gives C:\Soft.
				softDir = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
				logger.Info("Running Directory:" + softDir);
				var curFileInfo = CommonMethod.CaculatorFileInfos(softDir);
				foreach (PackageFileInfo p in UpgradeFileInfo) {
					if (igonFileNames.Exists(r => r == p.FileName.ToUpper())) {
						continue;
					}
					// Uses PackageFileInfo.Equals against the installed records. An entry with no
					// equal record, whether it changed or is absent locally, goes into
					// DiffFileInfo.
					if (curFileInfo.Exists(r => r.Equals(p)))
						continue;
					DiffFileInfo.Add(p);
				}
				logger.Info(string.Format("差异文件数量:{0}", DiffFileInfo.Count));
				// Upgrade is enabled only when differences exist; otherwise the same-as-local
				// panel is shown and UpgradeEnable is left unchanged.
				if (DiffFileInfo.Count > 0) {
					logger.Info(string.Format("绿色升级，升级文件{0}个", DiffFileInfo.Count));
					ZipFilePath = fileName;
					FileInfoVisible = Visibility.Visible;
					ShowProcessVisible = Visibility.Visible;
					ReplaceFileCount = DiffFileInfo.Count;
					UpgradeEnable = true;
				}
				else {
					SameWithLocalVisible = Visibility.Visible;
				}
			});
		}
		private Brush processBg = Brushes.Green;
		public Brush ProcessBg {
			get { return processBg; }
			set { this.SetProperty(ref processBg, value, null); }
		}
		private bool gridEnable = true;
		public bool GridEnable {
			get { return gridEnable; }
			set { this.SetProperty(ref gridEnable, value, null); }
		}
		private RelayCommand upgradeCmd;
		public ICommand UpgradeCmd {
			get {
				if (this.upgradeCmd == null) {
					this.upgradeCmd = new RelayCommand(this.PerformUpgradeCmd);
				}

				return upgradeCmd;
			}
		}

		private void PerformUpgradeCmd(object commandParameter) {
			ProcessBg = Brushes.Green;
			GridEnable = false;
			CommonMethod.ExitProcess();
			var allFiles = Directory.GetFiles(softDir, "*.*", SearchOption.AllDirectories).ToList();
			// Progress counts every installed file plus every diff entry. For example, 200
			// installed files and 10 changed ones give 210, so the backup ends near 95.2% and
			// replacements move toward 100.
			int totalCount = allFiles.Count + DiffFileInfo.Count;
			int backIndex = 0;
			// Files are replaced only after the full backup succeeds. If the backup fails, nothing
			// is overwritten, the bar turns red and no restart happens.
			if (BackupSoftWare(allFiles, "", ref backIndex, totalCount)) {
				foreach (PackageFileInfo item in DiffFileInfo) {
					try {
						logger.Info("准备替换文件:" + item.FilePath);
						// Manifest entries missing from the zip are skipped without logging, yet
						// they still advance the progress.
						if (ZipFileData.TryGetValue(item.FilePath, out byte[] buffer)) {
							logger.Info("替换文件:" + item.FilePath);
							// Plain concatenation works because FilePath starts with a backslash;
							// GetFullPath resolves any ".." segments before the containment check.
							var path = Path.GetFullPath(softDir + item.FilePath);
							var rootDir = Path.GetFullPath(softDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
							// Entries whose resolved path lies outside softDir are logged and
							// skipped. The trailing separator on rootDir keeps a sibling such as
							// C:\Soft2 from matching C:\Soft.
							if (!path.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase)) {
								logger.Error("文件路径不在安装目录内:" + item.FilePath);
								continue;
							}
							var fi = new FileInfo(path);
							var di = fi.Directory;
							if (!di.Exists) {
								Directory.CreateDirectory(di.FullName);
							}
							// If the target cannot be overwritten, the bytes go to a sibling file
							// with a .rep suffix and the original stays in place.
							try {
								File.WriteAllBytes(path, buffer);
							}
							catch (Exception) {
								File.WriteAllBytes(path + ".rep", buffer);
							}
						}
					}
					catch (Exception err) {
						logger.Error(err.Message);
						continue;
					}
					// Entries that are skipped or fail do not advance backIndex, so the bar may
					// stop short of 100 before the restart.
					CurFileIndex = (++backIndex) * 100.0 / totalCount;
					CommonMethod.Delay(20, 10);
				}
				CommonMethod.StartProcess(softDir);
				CommonMethod.GCMemary();
				App.Exit(0);
			}
			else {
				ProcessBg = Brushes.Red;
				CustomerMessageBox.ShowDialog(LanguageHelper.GetLanguageResource("BackupFailed", "备份文件失败!"));
			}
		}

		/// <summary>
		/// Copies backFiles into ConstValue.SOFTWARE_BACKUP joined with loaclpath, keeping their
		/// relative layout. Any earlier backup there is deleted first. index is advanced per file
		/// so progress continues into the replacement phase. The first exception returns false and
		/// leaves a partial backup.
		/// </summary>
		private bool BackupSoftWare(List<string> backFiles, string loaclpath, ref int index, int totalCount) {
			try {
				var path = Path.Combine(ConstValue.SOFTWARE_BACKUP, loaclpath);
				if (Directory.Exists(path)) {
					Directory.Delete(path, true);
				}
				Directory.CreateDirectory(path);
				foreach (var item in backFiles) {
					// Strips softDir, so C:\Soft\Bin\a.dll becomes \Bin\a.dll. TrimStart stops
					// Path.Combine from treating the rest as rooted and discarding the backup
					// folder.
					var filePath = item.Replace(softDir, "");
					var curFilePath = Path.Combine(path, filePath.TrimStart('\\'));
					var parentDir = new FileInfo(curFilePath).Directory.FullName;
					if (!Directory.Exists(parentDir)) {
						Directory.CreateDirectory(parentDir);
					}
					File.Copy(item, curFilePath, true);
					CurFileIndex = (++index) * 100.0 / totalCount;
					CommonMethod.Delay(10, 10);
				}
				return true;
			}
			catch (Exception err) {
				logger.Error(err.Message);
				return false;
			}
		}

		static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
