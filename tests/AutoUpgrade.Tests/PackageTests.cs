/*
 * Tests the packaging steps in a fresh temporary folder holding a.txt, Bin\b.dll and Bin\c.dll,
 * which each instance creates and deletes. The tests build a file list, encrypt it and zip it with
 * the files, then unzip, decrypt and deserialize it. They also compare package and installed lists
 * through PackageFileInfo.Equals and feed bad input to the readers.
 */
namespace AutoUpgrade.Tests {
	using AutoUpgrade.Entities;
	using AutoUpgrade.Utils;
	using Nova.Codec.KeyCodec;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using Xunit;

	public class PackageTests : IDisposable {
		private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public PackageTests() {
			Directory.CreateDirectory(Path.Combine(this.dir, "Bin"));
			File.WriteAllText(Path.Combine(this.dir, "a.txt"), "a");
			File.WriteAllText(Path.Combine(this.dir, "Bin", "b.dll"), "b");
			File.WriteAllText(Path.Combine(this.dir, "Bin", "c.dll"), "c");
		}

		public void Dispose() {
			Directory.Delete(this.dir, true);
		}

		[Fact]
		public void PackageReadsBackTheSame() {
			// 如 ZipToolsVM：文件和加密的文件清单压缩，再如 UpgradeSoftZipVM 解压、解密、读取
			var infos = CommonMethod.CaculatorFileInfos(this.dir);
			// FilePath already starts with a backslash, such as \Bin\b.dll, so appending it to dir
			// gives the full path.
			var files = infos.ToDictionary(r => r.FilePath.Replace('/', '\\'), r => File.ReadAllBytes(this.dir + r.FilePath));
			var encXml = new byte[] { };
			DataFileKeyCodec.EncryptData(XmlHelper.SerializeData(infos), ref encXml);
			// The encrypted list travels as one more entry in the same zip.
			files.Add(@"\Bin\SoftFileList.xml", encXml);
			var zipFile = Path.Combine(this.dir, "p.zip");
			// An empty password and level 0 store the entries unencrypted and uncompressed.
			ZipHelper.ZipFiles(zipFile, files, "", 0);

			Dictionary<string, byte[]> unzipped;
			using (Stream stream = File.OpenRead(zipFile)) {
				unzipped = ZipHelper.UnZip(stream);
			}
			Assert.Equal(files.Keys.OrderBy(r => r), unzipped.Keys.OrderBy(r => r));
			Assert.All(files, r => Assert.Equal(r.Value, unzipped[r.Key]));
			Assert.True(DataFileKeyCodec.DecryptData(unzipped[@"\Bin\SoftFileList.xml"], out byte[] xml));
			var list = new List<PackageFileInfo>();
			Assert.True(XmlHelper.DeSerializeData(xml, ref list));
			// Equality compares only path and MD5, so the next assert checks that size, version
			// and time also survived the XML round trip.
			Assert.Equal(infos, list);
			Assert.Equal(infos.Select(r => r.FileSize + r.Version + r.LastChangeTime), list.Select(r => r.FileSize + r.Version + r.LastChangeTime));
		}

		[Fact]
		public void DifferenceLeavesOutOnlyUnchangedFiles() {
			var package = CommonMethod.CaculatorFileInfos(this.dir);
			File.WriteAllText(Path.Combine(this.dir, "Bin", "b.dll"), "changed");
			File.Delete(Path.Combine(this.dir, "Bin", "c.dll"));
			File.SetLastWriteTime(Path.Combine(this.dir, "a.txt"), DateTime.Now.AddDays(-1));
			var installed = CommonMethod.CaculatorFileInfos(this.dir);
			package.ForEach(r => r.FilePath = r.FilePath.ToUpper());
			// Upper-casing the package paths checks that Equals ignores case. a.txt has only a new
			// time, so it still matches. b.dll has a new MD5 and c.dll is gone, so only those two
			// remain.
			var diff = package.Where(p => !installed.Exists(r => r.Equals(p))).Select(r => r.FileName);
			Assert.Equal(new[] { "b.dll", "c.dll" }, diff.OrderBy(r => r));
		}

		[Fact]
		public void BadInputGivesErrors() {
			var list = new List<PackageFileInfo>();
			Assert.False(XmlHelper.DeSerializeData(Path.Combine(this.dir, "none.xml"), ref list));
			Assert.False(XmlHelper.DeSerializeData(Encoding.UTF8.GetBytes("<CopyRightInfo />"), ref list));
			using (Stream stream = File.OpenRead(Path.Combine(this.dir, "a.txt"))) {
				// A plain text file is not a zip, so UnZip returns null.
				Assert.Null(ZipHelper.UnZip(stream));
			}
		}
	}
}
