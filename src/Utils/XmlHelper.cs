/*
 * Converts objects to XML bytes with XmlSerializer and back. Reads report failure as false instead
 * of throwing.
 */
namespace AutoUpgrade.Utils {
	using System;
	using System.IO;
	using System.Xml.Serialization;

	public static class XmlHelper {

		public static byte[] SerializeData<T>(T data) {
			using (var ms = new MemoryStream()) {
				new XmlSerializer(typeof(T)).Serialize(ms, data);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// A missing file gives false and leaves data unchanged.
		/// </summary>
		public static bool DeSerializeData<T>(string filePath, ref T data) {
			return File.Exists(filePath) && DeSerializeData(File.ReadAllBytes(filePath), ref data);
		}

		public static bool DeSerializeData<T>(byte[] buffer, ref T data) {
			try {
				using (var ms = new MemoryStream(buffer)) {
					data = (T)new XmlSerializer(typeof(T)).Deserialize(ms);
					return true;
				}
			}
			catch (Exception) {
				// Any failure, such as a root element that does not match T, gives false and
				// leaves data untouched.
				return false;
			}
		}
	}
}
