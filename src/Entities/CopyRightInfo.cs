/*
 * Holds a software name and version as plain settable properties that XmlSerializer can read and
 * write.
 */
namespace AutoUpgrade.Entities {
	public class CopyRightInfo {
		public string SoftName { get; set; }
		public string Version { get; set; }
	}
}
