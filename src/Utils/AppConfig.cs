namespace AutoUpgrade.Utils {
	public static class AppConfig {
		/// <summary>
		/// HttpHelper 带 token 的请求所附的令牌，由调用者设置
		/// </summary>
		public static string Token { get; set; }
	}
}
