/*
 * Holds app-wide constants and a runtime Config read from JSON, and exposes Config's fields
 * through static read-only properties. Until SetConfig runs, those properties read a default
 * Config whose versions are 0 and whose flag is false.
 */
namespace LuaFramework {
    [System.Serializable]
    public class Config {
        public int wrapVersion;
        public int resVersion;

        public bool test_cloudflare;

        public Config() {
        }

        public void Print() {
            UnityEngine.Debug.Log("wrapVersion:" + wrapVersion + "     resVersion:" + resVersion + "   test_cloudflare:" + test_cloudflare);
        }
    }

	public class AppConst {
		public const string appKey = "com.jalmetra.mainapp";               //框架标识键
        public const string LuaTempDir = "tempDir";   //临时目录
        public const string ExtName = ".unity3d";

        public const string AssetDir = "StreamingAssets";    //素材目录 
        private static Config _config = new Config();
        public static bool UpdateMode = false;
        public static string DownloadHost = "203.0.113.10";         //文件下载服务器
        public static bool DebugMode = true;                        //调试模式-用于内部测试
		public const bool LuaByteMode = false;                       //Lua字节码模式-默认关闭 
        public static Config config { get { return _config; } }
        public static int wrapVersion { get { return _config.wrapVersion; } }
        public static int resVersion { get { return _config.resVersion; } }
        public static bool isTestCloudFlare { get { return _config.test_cloudflare; } }

        public static void SetConfig(string text) {
            // The whole object is replaced, so later reads of the static properties see the new
            // values. JsonUtility fills public fields by name, and fields missing from the text
            // keep their defaults.
            _config = UnityEngine.JsonUtility.FromJson<Config>(text);
            _config.Print();
        }

        /// <summary>
        /// Always returns true, whatever DebugMode or UpdateMode hold.
        /// </summary>
        public static bool LuaBundleMode {
			get { return true; }
		}
	}
}
