/*
 * Describes one package file by name, path, size, time, version and MD5. Two instances count as
 * the same file when their paths match ignoring case and their MD5 values match, so package and
 * installed lists can be compared.
 */
namespace AutoUpgrade.Entities {
	using System;

	public class PackageFileInfo {
		public string FileName { get; set; }
		public string FilePath { get; set; }
		public long FileSize { get; set; }
		public DateTime LastChangeTime { get; set; }
		public string Version { get; set; }
		public string MD5 { get; set; }

		/// <summary>
		/// 同一路径（不区分大小写）且MD5相同即为同一文件；解压和复制会改变时间，不比较时间和大小
		/// </summary>
		public override bool Equals(object obj) {
			return obj is PackageFileInfo other
				&& string.Equals(this.FilePath, other.FilePath, StringComparison.OrdinalIgnoreCase)
				&& this.MD5 == other.MD5;
		}

		public override int GetHashCode() {
			// Uses the same case-insensitive comparer as Equals, so equal objects hash alike; null
			// fields hash as empty strings, which keeps this consistent with Equals.
			return StringComparer.OrdinalIgnoreCase.GetHashCode(this.FilePath ?? "") ^ (this.MD5 ?? "").GetHashCode();
		}
	}
}
