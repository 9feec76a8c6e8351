// Plays the player's part: sets up the device's folders and the game's settings, makes one of the
// game's calls and runs frames until it reports back (exit 0 on completion, 1 on failure).
using System;
using System.IO;
using LuaFramework;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Sets result only from the callbacks or from the commands that answer at once, then runs
    /// frames until result is set or a minute passes; the exit code is 0 only when result ends up
    /// true.
    /// </summary>
    static int Main(string[] args)
    {
        Application.streamingAssetsPath = Path.GetFullPath("StreamingAssets");
        // PERSISTENT_DATA_PATH overrides the default folder, and either one is made absolute
        // against the current working directory.
        Application.persistentDataPath = Path.GetFullPath(Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH") ?? "PersistentData");
        AppConst.SetConfig(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "config.json")));
        // Only the exact value "1" turns update mode on; an unset or any other value turns it off.
        AppConst.UpdateMode = Environment.GetEnvironmentVariable("UPDATE_MODE") == "1";
        // Runs after SetConfig, so an unset DOWNLOAD_HOST keeps whatever host is set by then.
        AppConst.DownloadHost = Environment.GetEnvironmentVariable("DOWNLOAD_HOST") ?? AppConst.DownloadHost;

        // Null means no answer yet. OnProgress and OnNoUpdate leave it null, so a run that only
        // reports no update waits the full minute and exits 1.
        bool? result = null;
        var downloader = AppUpdateAndDownloader.Instance;
        downloader.OnProgress = (float progress) => Console.WriteLine("OnProgress " + progress);
        downloader.OnComplete = (string app) => { Console.WriteLine("OnComplete " + app); result = true; };
        downloader.OnFail = (string app) => { Console.WriteLine("OnFail " + app); result = false; };
        downloader.OnNoUpdate = () => Console.WriteLine("OnNoUpdate");

        switch (args.Length > 0 ? args[0] : string.Empty)
        {
            case "init":
                downloader.InitGame();
                break;
            case "update":
                downloader.UpdateGame(args[1], int.Parse(args[2]));
                break;
            case "download":
                downloader.DownloadSonApp(args[1], int.Parse(args[2]));
                break;
            case "file":
                // The local path, args[3], is also the name passed to OnComplete and OnFail, and
                // the zip flag is set only when a fifth argument is exactly "zip".
                downloader.DownloadAFile(args[1], args[2], args[3], downloader.OnProgress,
                    () => downloader.OnComplete(args[3]), () => downloader.OnFail(args[3]), args.Length > 4 && args[4] == "zip");
                break;
            case "delete":
                downloader.DeleteApp(args[1]);
                result = true;
                break;
            case "installed":
                Console.WriteLine(downloader.IsAppIsInstalled(args[1]));
                result = true;
                break;
            case "load":
                var loading = Loading.Create(args[1], 0f, args.Length > 2 && args[2] == "ad");
                loading.OnLoadStart += (Loading l) => { Console.WriteLine("OnLoadStart"); l.isLuaReady = true; };
                loading.OnLoading += (Loading l) => Console.WriteLine("OnLoading");
                loading.OnLoadEnd += (Loading l) => Console.WriteLine("OnLoadEnd, scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " (from " + Loading.prevSceneName + ")");
                // Only the removal of the loading screen ends this command; the other three events
                // just print.
                loading.OnRemoved += (Loading l) => { Console.WriteLine("OnRemoved; Loading.current " + (Loading.current == null ? "cleared" : "set")); result = true; };
                break;
            default:
                Console.WriteLine("commands: init | update APP VERSION | download APP VERSION | file APP URL LOCAL [zip] | delete APP | installed APP | load SCENE [ad]");
                return 1;
        }

        // RunFrame paces itself at about 60 frames a second, so the minute allows roughly 3600
        // frames.
        var end = Time.realtimeSinceStartup + 60f;
        while (result == null && Time.realtimeSinceStartup < end)
        {
            Engine.RunFrame();
        }

        if (result == null)
        {
            Console.WriteLine("No answer within a minute.");
        }
        return result == true ? 0 : 1;
    }
}
