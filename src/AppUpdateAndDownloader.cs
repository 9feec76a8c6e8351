/*
 * Keeps the app's downloadable content in persistent storage up to date from remote servers. On
 * first run, or when the resource version changes, InitGame copies the files bundled with the
 * build into persistent storage. UpdateGame and DownloadSonApp first probe which server answers
 * (CheckFirebaseUrl), then either fetch changed files one by one against an MD5 list or fetch and
 * unpack a whole zip. _DownLoad streams each file through WebRequestDownloader and
 * CustomDownLoadHandler into a FileStream, and TimeoutWebRequest does the small list fetches. The
 * shared fields _server, _DownloadUrl, _request, _downloader, _fs and _isError carry state between
 * these coroutines, so CancelDownload must run before a new flow starts.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;

public sealed class AppUpdateAndDownloader : MonoBehaviour
{
    /// <summary>
    /// Set by Awake, so a copy placed in a scene and one made through Instance share this slot.
    /// </summary>
    private static AppUpdateAndDownloader m_instance;
    /// <summary>
    /// Creates a hidden host GameObject on first use. AddComponent runs Awake at once, and Awake
    /// assigns m_instance and marks the object DontDestroyOnLoad.
    /// </summary>
    public static AppUpdateAndDownloader Instance
    {
        get
        {
            if (m_instance == null)
            {
                var go = new GameObject();

                m_instance = go.AddComponent<AppUpdateAndDownloader>();
            }

            return m_instance;
        }
    }

    /// <summary>
    /// Reports whether an instance exists, without creating one as Instance would.
    /// </summary>
    public static bool IsInited()
    {
        return m_instance != null;
    }

    private string GetHostingName()
    {
        var plat = Application.platform == RuntimePlatform.IPhonePlayer ? string.Empty : "g";
        return "storyapp-" + _currentSonApp + plat + "-" + (PluginManager.Instance.internalSDk.isTestMode() ? "test-" : string.Empty);
    }

    private const string HOSTING = ".firebaseapp.com/";
    private const string CLOUDFLEAR = ".jalnetro.com/";
    private const string ALIYUN = ".jalnetro.net/";

    /// <summary>
    /// Called with a fraction from 0 to 1 while files are copied or downloaded.
    /// </summary>
    public Action<float> OnProgress;
    /// <summary>
    /// Called with the app name when a flow ends and play can go on. Some failed list fetches also
    /// end here.
    /// </summary>
    public Action<string> OnComplete;
    /// <summary>
    /// Called with the current app name when no server answers, when a download fails twice, or
    /// when a zip download fails.
    /// </summary>
    public Action<string> OnFail;

    /// <summary>
    /// Called only by OnUpdateResource, when no file needed downloading.
    /// </summary>
    public Action OnNoUpdate;

    /// <summary>
    /// Counts failed file downloads across a restart of OnUpdateResource. CancelDownload resets it
    /// to zero.
    /// </summary>
    private int _failCount;

    private TimeoutWebRequest _request;
    private BaseDownloader _downloader;

    private bool _isDownloading;
    private bool _isError;

    /// <summary>
    /// Keeps one instance: any later copy destroys its own GameObject before it can claim the
    /// singleton.
    /// </summary>
    private void Awake()
    {
        if (m_instance != null)
        {
            Destroy(gameObject);
            return;
        }

        m_instance = this;
        name = "[AppUpdateAndDownloader]";
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Used both to build host names and to pick list and zip names. DownloadAFile and the public
    /// start methods overwrite it.
    /// </summary>
    private string _currentSonApp = "mainapp";
    /// <summary>
    /// A negative value makes OnUpdateResource use AppConst.wrapVersion as the path segment
    /// instead.
    /// </summary>
    private int _currentVersion = 1;

    /// <summary>
    /// One reused builder. Each method clears it with Length = 0 before building, so no earlier
    /// text remains.
    /// </summary>
    private StringBuilder WebURL = new StringBuilder();

    /// <summary>
    /// Builds the host prefix "storyapp-" + app + "g" on Android + "-" + "test-" in test mode. For
    /// example, mainapp on Android outside test mode gives "storyapp-mainappg-". On mobile the test
    /// flag comes from the SDK; elsewhere it comes from AppConst.DebugMode. The server suffix and
    /// path are appended by the caller.
    /// </summary>
    private string GetRealUrl()
    {
        WebURL.Length = 0;
        var plat = Application.platform == RuntimePlatform.Android
            ? "g"
            : string.Empty;

        WebURL.Append("storyapp-");
        WebURL.Append(_currentSonApp);
        WebURL.Append(plat);
        WebURL.Append("-");
        if (Application.isMobilePlatform)
        {
            WebURL.Append(PluginManager.Instance.internalSDk.isTestMode() ? "test-" : string.Empty);
        }
        else
        {
            WebURL.Append(LuaFramework.AppConst.DebugMode ? "test-" : string.Empty);
        }

        return WebURL.ToString();
    }

    /// <summary>
    /// The server suffix chosen by CheckFirebaseUrl. It is appended after the version to form
    /// _DownloadUrl and every download path.
    /// </summary>
    private string _server = HOSTING;

    /// <summary>
    /// check url.
    /// </summary>
    private IEnumerator CheckFirebaseUrl()
    {
        // With this flag set, probing is skipped and CLOUDFLEAR is used.
        if (LuaFramework.AppConst.isTestCloudFlare)
        {
            _server = CLOUDFLEAR;
            ToastServer();
            yield break;
        }

        // mainapp probes with the wrapped build version, while other apps use the version passed
        // to UpdateGame or DownloadSonApp.
        var version = _currentSonApp == "mainapp" ? LuaFramework.AppConst.wrapVersion : _currentVersion;

        WebURL.Length = 0;
        var plat = Application.platform == RuntimePlatform.Android
            ? "g"
            : string.Empty;
        WebURL.Append("https://storyapp-");
        WebURL.Append(_currentSonApp);
        WebURL.Append(plat);
        WebURL.Append("-");
        if (Application.isMobilePlatform)
        {
            WebURL.Append(PluginManager.Instance.internalSDk.isTestMode() ? "test-" : string.Empty);
        }
        else
        {
            WebURL.Append(LuaFramework.AppConst.DebugMode ? "test-" : string.Empty);
        }
        var webU = WebURL.ToString();

        // The order of candidates decides the preference: the first server whose probe succeeds is
        // kept.
        if (PluginManager.Instance.internalSDk.isInCN())
        {
            string[] web = { ALIYUN, CLOUDFLEAR };

            for (var i = 0; i < web.Length; i++)
            {
                WebURL.Length = 0;
                WebURL.Append(webU);
                WebURL.Append(version);
                WebURL.Append(web[i]);
                WebURL.Append(_currentSonApp);
                WebURL.Append(".zip.txt");

                var listUrl = WebURL.ToString();
                // Releases the earlier request before a new probe replaces the shared _request.
                if (_request != null) _request.Dispose();
                _request = new TimeoutWebRequest(listUrl, 15);
                // Waits up to 15 seconds of real time. A timeout counts as an error, and the loop
                // moves to the next server.
                yield return _request;
                if (!_request.isError)
                {
                    if (i == 0)
                    {
                        _server = ALIYUN;
                    }
                    else if (i == 1)
                    {
                        _server = CLOUDFLEAR;
                    }
                    ToastServer();
                    yield break;
                }

                _request.Dispose();
            }

            // Every probe failed; _server still gets a default before OnFail runs.
            _server = CLOUDFLEAR;
        }
        else
        {
            string[] web = { HOSTING, CLOUDFLEAR };

            for (var i = 0; i < web.Length; i++)
            {
                WebURL.Length = 0;
                WebURL.Append(webU);
                WebURL.Append(version);
                WebURL.Append(web[i]);
                WebURL.Append(_currentSonApp);
                WebURL.Append(".zip.txt");

                var listUrl = WebURL.ToString();
                if (_request != null) _request.Dispose();
                _request = new TimeoutWebRequest(listUrl, 15);
                yield return _request;
                if (!_request.isError)
                {
                    if (i == 0)
                    {
                        _server = HOSTING;
                    }
                    else if (i == 1)
                    {
                        _server = CLOUDFLEAR;
                    }
                    ToastServer();
                    yield break;
                }

                _request.Dispose();
            }

            _server = HOSTING;

        }

        if (OnFail != null)
            OnFail(_currentSonApp);

        // CancelDownload stops every coroutine on this component, so the flow that is waiting on
        // this probe does not go on after a total failure.
        CancelDownload();
    }

    /// <summary>
    /// In test mode the chosen server is shown to the user as a toast; otherwise it only goes to
    /// the log.
    /// </summary>
    private void ToastServer()
    {
        switch (_server)
        {
            case ALIYUN:
                if (PluginManager.Instance.internalSDk.isTestMode())
                {
                    PluginManager.Instance.internalSDk.makeToast("Download From Server: AliYun");
                }
                else
                {
                    print("Download From Server: AliYun");
                }
                break;
            case CLOUDFLEAR:
                if (PluginManager.Instance.internalSDk.isTestMode())
                {
                    PluginManager.Instance.internalSDk.makeToast("Download From Server: CloudFlare");
                }
                else
                {
                    print("Download From Server: CloudFlare");
                }
                break;
            case HOSTING:
                if (PluginManager.Instance.internalSDk.isTestMode())
                {
                    PluginManager.Instance.internalSDk.makeToast("Download From Server: Hosting");
                }
                else
                {
                    print("Download From Server: Hosting");
                }
                break;
        }
    }

    /// <summary>
    /// check app is installed.
    /// </summary>
    public bool IsAppIsInstalled(string app)
    {
        // An app counts as installed only when both its list file and its folder exist under
        // persistent storage.
        return System.IO.File.Exists(Application.persistentDataPath + "/" + app + ".txt") &&
               Directory.Exists(Application.persistentDataPath + "/" + app);
    }

    private void Start()
    {
    }

    public void InitGame()
    {
        StartCoroutine(OnExtractResource());
    }

    /// <summary>
    /// Makes the copy once per resource version. It is skipped while mainapp.txt exists and the
    /// stored "MiniVersion" equals AppConst.resVersion. The list is written only after every copy
    /// is done, so an interrupted run starts over on the next launch.
    /// </summary>
    private IEnumerator OnExtractResource()
    {
        if (System.IO.File.Exists(Application.persistentDataPath + "/mainapp.txt")
            && LuaFramework.AppConst.resVersion == PlayerPrefs.GetInt("MiniVersion", 0))
        {
            if (OnComplete != null)
                OnComplete("mainapp");
            yield break;
        }

        // The bundled list has one "path|md5" entry per line.
        var www = new WWW(ResManager.streamingAssetPath + "mainapp.txt");

        yield return www;

        if (www.error != null)
        {
            // If the bundled list cannot be read, the coroutine ends without calling OnComplete or
            // OnFail.
            yield break;
        }

        var files = www.text.Split('\n');

        for (var i = 0; i < files.Length; i++)
        {
            var file = files[i];
            // Skips blank or trailing lines, such as the empty string after the final newline.
            if (file.Length < 2)
            {
                continue;
            }

            var keyValue = file.Split('|');

            var canCopy = true;

            var localfile = Application.persistentDataPath + "/" + keyValue[0];

            if (System.IO.File.Exists(localfile))
            {
                var localMd5 = LuaFramework.Util.md5file(localfile);

                // A file whose hash already matches is kept. A mismatching one is deleted and
                // copied again.
                if (keyValue[1].Equals(localMd5))
                {
                    canCopy = false;

                    yield return new WaitForEndOfFrame();
                }
                else
                {
                    File.Delete(localfile);
                }
            }

            if (canCopy)
            {
                // On Android the source goes through ResManager.streamingAssetPath and WWW; on
                // other platforms it is a plain path under streamingAssetsPath.
                if (Application.platform == RuntimePlatform.Android)
                {
                    yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + keyValue[0],
                        Application.persistentDataPath + "/" + keyValue[0]));
                }
                else
                {
                    yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + keyValue[0],
                        Application.persistentDataPath + "/" + keyValue[0]));
                }
            }

            // Progress is i / count, so it stays below 1, and the last line reports (n-1)/n.
            if (OnProgress != null)
                OnProgress((float)i / files.Length);
        }

        // These Lua bundles are deleted and copied again on every extraction run, whether their
        // hash matches or not.
        files = new[]
        {
            "lua/lua.unity3d",
            "lua/lua_cjson.unity3d",
            "lua/lua_comm.unity3d",
            "lua/lua_jit.unity3d",
            "lua/lua_lpeg.unity3d",
            "lua/lua_misc.unity3d",
            "lua/lua_protobuf.unity3d",
            "lua/lua_socket.unity3d",
            "lua/lua_system.unity3d",
            "lua/lua_system_injection.unity3d",
            "lua/lua_system_reflection.unity3d",
            "lua/lua_unityengine.unity3d"
        };


        for (var i = 0; i < files.Length; i++)
        {
            var file = files[i];

            if (System.IO.File.Exists(Application.persistentDataPath + "/" + file))
            {
                System.IO.File.Delete(Application.persistentDataPath + "/" + file);
            }


            if (Application.platform == RuntimePlatform.Android)
            {
                yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + file,
                    Application.persistentDataPath + "/" + file));
            }
            else
            {
                yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + file,
                    Application.persistentDataPath + "/" + file));
            }
        }

        // Records the version only after all copies, so the skip check at the top is true only for
        // a completed extraction.
        PlayerPrefs.SetInt("MiniVersion", LuaFramework.AppConst.resVersion);
        PlayerPrefs.Save();

        System.IO.File.WriteAllText(Application.persistentDataPath + "/mainapp.txt", www.text);

        www.Dispose();

        yield return new WaitForSeconds(0.1f);

        if (OnComplete != null)
            OnComplete("mainapp");
    }

    /// <summary>
    /// Copies one bundled file and creates the target folder first. On Android the source is read
    /// with WWW, and a read error leaves the target unwritten with no signal to the caller.
    /// Elsewhere File.Copy overwrites any existing target.
    /// </summary>
    private IEnumerator CopyFile(string srcFile, string desFile)
    {
        Debug.Log("CopyFile: " + srcFile);

        var dir = Path.GetDirectoryName(desFile);

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (Application.platform == RuntimePlatform.Android)
        {
            var www = new WWW(srcFile);
            yield return www;
            if (www.error == null)
            {
                System.IO.File.WriteAllBytes(desFile, www.bytes);
            }
            www.Dispose();
            yield return 0;
        }
        else
        {
            System.IO.File.Copy(srcFile, desFile, true);
        }

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Stops any running flow and clears the shared download state before the new app and version
    /// take effect.
    /// </summary>
    public void UpdateGame(string app, int version)
    {
        CancelDownload();

        _currentSonApp = app;
        _currentVersion = version;

        StartCoroutine(OnUpdateResource(app));
    }

    /// <summary>
    /// Update resource
    /// </summary>
    private IEnumerator OnUpdateResource(string app)
    {
        // With updates turned off, the flow reports completion after one frame without touching
        // the network.
        if (!LuaFramework.AppConst.UpdateMode)
        {
            yield return new WaitForEndOfFrame();

            if (OnComplete != null)
                OnComplete(app);

            yield break;
        }

        yield return CheckFirebaseUrl();

        // Builds the path "<version><server>". For example, version 3 gives "3" followed by the
        // _server suffix, to which file paths are appended.
        if (_currentVersion < 0)
        {
            _DownloadUrl = LuaFramework.AppConst.wrapVersion + _server;
        }
        else
        {
            _DownloadUrl = _currentVersion + _server;
        }


        // Maps each file path to the MD5 recorded in the list saved after the last successful
        // update.
        var oldFileKV = new System.Collections.Generic.Dictionary<string, string>();

        var localConfig = Application.persistentDataPath + "/" + app + ".txt";

        if (System.IO.File.Exists(localConfig))
        {
            var files = System.IO.File.ReadAllLines(localConfig);

            for (var i = 0; i < files.Length; i++)
            {
                // Lines under three characters cannot hold "a|b" and are skipped. A longer line
                // with no '|' would make keyValue[1] throw.
                if (files[i].Length < 3)
                {
                    continue;
                }

                var keyValue = files[i].Split('|');

                oldFileKV[keyValue[0]] = keyValue[1];
            }
        }

        // The timestamp query makes each list request URL unique for each second.
        var listUrl = "https://" + GetRealUrl() + _DownloadUrl + app + ".txt?v=" + System.DateTime.Now.ToString("yyyyMMddHHmmss");

        Debug.Log("Download..." + listUrl);

        _request = new TimeoutWebRequest(listUrl, 15);
        yield return _request;

        // A list fetch failure is not treated as fatal: the app continues with whatever is already
        // on disk.
        if (_request.isError)
        {
            _request.Dispose();
            Debug.LogError("AppUpdateAndDownload>> 更新失败:" + listUrl);

            if (OnComplete != null)
                OnComplete(app);
            yield break;
        }

        var remoteFiles = _request.request.downloadHandler.text.Split('\n');
        _request.Dispose();

        var updateCount = 0;

        var dataPath = Application.persistentDataPath + "/";

        if (remoteFiles != null && remoteFiles.Length > 0)
        {
            var len = remoteFiles.Length;


            // This pass only counts changes and does not hash live files. A file is counted as
            // changed when it is missing, is absent from the old list, or has a remote MD5 that
            // differs from the hash of a pending "_" file or, if there is none, from the old list
            // entry.
            for (int i = 0; i < len; i++)
            {
                if (remoteFiles[i].Length < 3)
                {
                    continue;
                }

                var keyValue = remoteFiles[i].Split('|');
                var f = keyValue[0];
                var localfile = (dataPath + f).Trim();

                // Entries that resolve outside persistent storage, for example through "../", are
                // skipped in both passes.
                if (!IsInsideFolder(dataPath, localfile))
                {
                    continue;
                }

                var canUpdate = !System.IO.File.Exists(localfile);
                if (!canUpdate)
                {
                    var remoteMd5 = keyValue[1].Trim();

                    if (oldFileKV.ContainsKey(f))
                    {
                        if (System.IO.File.Exists(localfile + "_"))
                        {
                            var localMD5 = LuaFramework.Util.md5file(localfile + "_");

                            canUpdate = !remoteMd5.Equals(localMD5);
                        }
                        else
                        {
                            var oldMd5 = oldFileKV[f];
                            canUpdate = !remoteMd5.Equals(oldMd5);
                        }
                    }
                    else
                    {
                        canUpdate = true;
                    }
                }

                if (canUpdate)
                {
                    updateCount++;
                }
            }

            // Above 20 changes, mainapp downloads one update.zip and unpacks it over persistent
            // storage before the per-file pass. A different app is handed to DownloadSonApp, which
            // fetches its whole zip.
            if (updateCount > 20)
            {
                if (_currentSonApp == "mainapp")
                {
                    var dic = new System.Collections.Generic.Dictionary<string, string>();
                    dic["story_id"] = _currentSonApp;
                    PluginManager.Instance.analyticsPlugin.SendEvent("update_start", dic);

                    var updateUrl = _DownloadUrl + "update.zip";

                    var updateFile = dataPath + "update.zip";

                    Debug.Log("AppUpdateAndDownload>> 更新:" + updateUrl + "  - " + updateFile);

                    // This is a zip download: it writes straight to update.zip and is skipped when
                    // the local zip already matches the remote meta hash.
                    yield return _DownLoad(updateUrl, updateFile, (obj) =>
                    {
                        if (OnProgress != null)
                            OnProgress(obj);
                    }, null, null, true);

                    if (System.IO.File.Exists(updateFile))
                    {
                        System.IO.Compression.ZipFile.ExtractToDirectory(updateFile, dataPath, true);
                        System.IO.File.Delete(updateFile);
                    }
                }
                else
                {
                    // DownloadSonApp calls CancelDownload, which stops this coroutine as well. The
                    // yield break makes sure nothing below runs.
                    DownloadSonApp(_currentSonApp, _currentVersion);
                    yield break;
                }
            }
        }


        // Reversing changes the download order and the order of lines saved to the local list at
        // the end. Progress also follows the reversed index.
        Array.Reverse(remoteFiles);

        var updateFiles = new System.Collections.Generic.List<string>();

        var haveUpdate = false;

        if (remoteFiles != null && remoteFiles.Length > 0)
        {
            if (updateCount > 0 && _currentSonApp != "mainapp")
            {
                System.Collections.Generic.Dictionary<string, string> dic = new System.Collections.Generic.Dictionary<string, string>();
                dic["story_id"] = _currentSonApp;
                PluginManager.Instance.analyticsPlugin.SendEvent("update_start", dic);
            }

            var len = remoteFiles.Length;

            for (int i = 0; i < len; i++)
            {
                if (remoteFiles[i].Length < 3)
                {
                    continue;
                }

                var keyValue = remoteFiles[i].Split('|');
                var f = keyValue[0];
                var localfile = (dataPath + f).Trim();

                if (!IsInsideFolder(dataPath, localfile))
                {
                    continue;
                }

                // Every listed path is queued for the later rename step, whether it is downloaded
                // or not.
                updateFiles.Add(localfile);

                var path = Path.GetDirectoryName(localfile);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var fileUrl = _DownloadUrl + f;

                var canUpdate = !System.IO.File.Exists(localfile);
                var remoteMd5 = keyValue[1].Trim();

                // Unlike the counting pass, this pass hashes the live file when no "_" file
                // exists. A file that update.zip just unpacked therefore matches and is not
                // downloaded again.
                if (!canUpdate)
                {
                    if (oldFileKV.ContainsKey(f))
                    {
                        if (System.IO.File.Exists(localfile + "_"))
                        {
                            var localMD5 = LuaFramework.Util.md5file(localfile + "_");

                            canUpdate = !remoteMd5.Equals(localMD5);
                        }
                        else
                        {
                            var localMd5 = LuaFramework.Util.md5file(localfile);

                            canUpdate = !remoteMd5.Equals(localMd5);


                            if (canUpdate)
                            {
                                Debug.Log("md5不一致：" + localfile + "  " + localMd5 + " - " + remoteMd5);
                            }
                        }
                    }
                    else
                    {
                        canUpdate = !remoteMd5.Equals(LuaFramework.Util.md5file(localfile));
                    }
                }

                if (canUpdate)
                {
                    haveUpdate = true;
                    // The remote MD5 in the query gives each file version its own URL. Without
                    // autoMoveFile, the data stays in "path_" until the rename step below.
                    yield return _DownLoad(fileUrl + "?v=" + remoteMd5, localfile);

                    if (_isError)
                    {
                        _failCount++;

                        // With two failures the flow gives up. For example, the first failure
                        // raises the count to 1 and restarts; a second failure in the restarted
                        // run raises it to 2 and reaches OnFail.
                        if (_failCount >= 2)
                        {
                            if (OnFail != null)
                                OnFail(_currentSonApp);
                            CancelDownload();
                            yield break;
                        }


                        // UpdateGame runs CancelDownload, which resets _failCount to 0 and stops
                        // this coroutine after its next yield, then starts a fresh run. The next
                        // line puts the count back to 1 so the retry counts toward the limit of
                        // two.
                        UpdateGame(_currentSonApp, _currentVersion);

                        _failCount = 1;
                        yield break;
                    }

                    if (OnProgress != null)
                        OnProgress((float)i / len);
                }
            }
        }

        yield return new WaitForEndOfFrame();

        //成功后将.lua_ 变成正式的lua文件
        for (var i = 0; i < updateFiles.Count; i++)
        {
            var updateFile = updateFiles[i];

            if (System.IO.File.Exists(updateFile + "_"))
            {
                if (System.IO.File.Exists(updateFile))
                {
                    System.IO.File.Delete(updateFile);
                }

                System.IO.File.Move(updateFile + "_", updateFile);
            }
        }

        yield return new WaitForEndOfFrame();

        updateFiles.Clear();
        updateFiles = null;

        yield return new WaitForEndOfFrame();

        // Saving the remote list makes it the "old" list that the next run compares against.
        System.IO.File.WriteAllLines(localConfig, remoteFiles);

        oldFileKV.Clear();
        oldFileKV = null;

        // updateCount comes from the counting pass. Analytics may therefore report an update even
        // when the second pass downloads nothing.
        if (updateCount > 0)
        {
            System.Collections.Generic.Dictionary<string, string> dic = new System.Collections.Generic.Dictionary<string, string>();
            dic["story_id"] = _currentSonApp;
            PluginManager.Instance.analyticsPlugin.SendEvent("update_completed", dic);
        }

        if (!haveUpdate)
        {
            if (OnNoUpdate != null)
                OnNoUpdate();
        }

        if (OnComplete != null)
            OnComplete(app);
    }

    /// <summary>
    /// Resolves both paths and compares by prefix. A trailing separator is added to the root so
    /// that a sibling such as "dataX" does not match "data". Any path GetFullPath rejects with an
    /// exception counts as outside.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            var root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops any running flow before the shared app and version fields are replaced.
    /// </summary>
    public void DownloadSonApp(string sonAppName, int version)
    {
        CancelDownload();

        _currentSonApp = sonAppName;
        _currentVersion = version;

        StartCoroutine(DownloadNextApp());
    }

    /// <summary>
    /// Downloads the app's whole zip named "&lt;version&gt;&lt;server&gt;&lt;app&gt;.zip", then
    /// unpacks it into persistent storage, overwriting existing files. The zip stays on disk, so a
    /// later call whose local zip hash matches the remote meta skips the download and only unpacks
    /// again.
    /// </summary>
    private IEnumerator DownloadNextApp()
    {
        // With updates turned off, this reports failure, whereas OnUpdateResource reports
        // completion in the same case.
        if (!LuaFramework.AppConst.UpdateMode)
        {
            yield return new WaitForEndOfFrame();

            if (OnFail != null)
                OnFail(_currentSonApp);

            yield break;
        }

        yield return CheckFirebaseUrl();

        var zipFile = Application.persistentDataPath + "/" + _currentSonApp + ".zip";

        yield return _DownLoad(_currentVersion + _server + _currentSonApp + ".zip", zipFile, (obj) =>
        {
            if (OnProgress != null)
                OnProgress(obj);
        }, null, null, true);

        // _isError is set by _DownLoad and still holds its result after the yield returns.
        if (_isError)
        {
            if (OnFail != null)
                OnFail(_currentSonApp);
            yield break;
        }

        System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, Application.persistentDataPath, true);

        if (OnComplete != null)
            OnComplete(_currentSonApp);
    }

    /// <summary>
    /// Stops every coroutine on this component, releases the open file stream, request and
    /// downloader, and clears the shared flags. An exception in the release block is swallowed, so
    /// any later release in that block is skipped.
    /// </summary>
    public void CancelDownload()
    {
        StopAllCoroutines();

        _failCount = 0;

        try
        {
            if (_fs != null)
            {
                _fs.Close();
                _fs = null;
            }

            if (_request != null)
            {
                _request.Dispose();
                _request = null;
            }

            if (_downloader != null)
            {
                _downloader.Dispose();
                _downloader = null;
            }
        }
        catch
        {
            // ignored
        }

        _isDownloading = false;
        _isError = false;
    }

    private void OnDestroy()
    {
        CancelDownload();
    }

    /// <summary>
    /// Lowercases the name, then removes the list file, the app folder, the "raw" folder and the
    /// zip files for that app, when each exists.
    /// </summary>
    public void DeleteApp(string app)
    {
        app = app.ToLower();

        var appPath = Application.persistentDataPath + "/" + app + ".txt";

        if (System.IO.File.Exists(appPath))
            System.IO.File.Delete(appPath);

        if (Directory.Exists(Application.persistentDataPath + "/" + app))
            Directory.Delete(Application.persistentDataPath + "/" + app, true);

        if (Directory.Exists(Application.persistentDataPath + "/" + app + "raw"))
            Directory.Delete(Application.persistentDataPath + "/" + app + "raw", true);

        if (System.IO.File.Exists(Application.persistentDataPath + "/" + app + "lua.zip"))
            System.IO.File.Delete(Application.persistentDataPath + "/" + app + "lua.zip");

        if (System.IO.File.Exists(Application.persistentDataPath + "/" + app + ".zip"))
            System.IO.File.Delete(Application.persistentDataPath + "/" + app + ".zip");

        if (System.IO.File.Exists(Application.persistentDataPath + "/" + app + "raw.zip"))
            System.IO.File.Delete(Application.persistentDataPath + "/" + app + "raw.zip");
    }

    private string _DownloadUrl = string.Empty;

    /// <summary>
    /// Inserts the server suffix after the first path segment. For example, "5/story1/a.png"
    /// becomes "5" + _server + "story1/a.png". A path with no '/' returns at once without calling
    /// any callback. It also changes _currentSonApp, which decides the host prefix used by later
    /// downloads.
    /// </summary>
    public void DownloadAFile(string app, string fileUrl, string localUrl, Action<float> onProgress = null, Action onComplete = null, Action onFail = null, bool isZip = false)
    {
        var strs = fileUrl.Split('/');

        if (strs.Length < 2)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.Append(strs[0]);
        sb.Append(_server);

        for (var i = 1; i < strs.Length; i++)
        {
            sb.Append(strs[i]);
            if (i + 1 < strs.Length)
                sb.Append("/");
        }

        _DownloadUrl = sb.ToString();
        _currentSonApp = app;

        StartCoroutine(_DownLoad(_DownloadUrl, localUrl, onProgress, onComplete, onFail, isZip, true));
    }

    /// <summary>
    /// Holds "md5|size" text for the zip being checked, or null when the meta fetch failed.
    /// </summary>
    private string _zipMeta = null;

    /// <summary>
    /// Fetches "&lt;zip url&gt;.txt" through the shared _request field and releases it when done.
    /// </summary>
    private IEnumerator CheckZipFileMeta(string zipUrl)
    {
        _zipMeta = null;

        _request = new TimeoutWebRequest(zipUrl + ".txt", 15);
        yield return _request;
        if (!_request.isError)
        {
            _zipMeta = _request.request.downloadHandler.text;
        }

        _request.Dispose();
    }

    /// <summary>
    /// Expected byte size taken from zip meta. Zero means the size is unknown, and the progress
    /// handler then reports 0.
    /// </summary>
    private int _total = 0;
    /// <summary>
    /// The stream being written by the current download. Being shared lets CancelDownload close it
    /// in the middle of a transfer.
    /// </summary>
    private FileStream _fs;

    /// <summary>
    /// Downloads one file into persistent storage and reports through the shared _isError flag and
    /// the optional callbacks. Zips are written straight to their final name. Other files go to
    /// "name_" and are renamed only when autoMoveFile is set.
    /// </summary>
    private IEnumerator _DownLoad(string fileUrl, string localUrl, Action<float> loadProgress = null, Action loadComplete = null, Action loadFail = null, bool isZip = false, bool autoMoveFile = false)
    {
        _isError = false;
        _total = 0;

        // Requests go to the AppConst.DownloadHost address over plain HTTP with the relative path
        // appended. The host prefix built on the next line is only passed to the downloader.
        string url = "http://" + LuaFramework.AppConst.DownloadHost + "/" + fileUrl;
        var host = GetRealUrl();

        // A relative local path is placed under persistentDataPath. A path that already contains
        // it is used as given.
        if (localUrl.IndexOf(Application.persistentDataPath) == -1)
        {
            localUrl = Application.persistentDataPath + "/" + localUrl;
        }

        if (isZip)
        {
            yield return CheckZipFileMeta(url);

            if (!string.IsNullOrEmpty(_zipMeta))
            {
                var ss = _zipMeta.Split('|');
                // Meta must split into exactly two parts. Otherwise the zip is downloaded with no
                // size or hash check.
                if (ss.Length == 2)
                {
                    if (System.IO.File.Exists(localUrl) && LuaFramework.Util.md5file(localUrl) == ss[0])
                    {
                        Debug.Log("Download...和本地相同:" + localUrl);
                        if (loadComplete != null)
                            loadComplete();
                        yield break;
                    }

                    _total = int.Parse(ss[1]);
                }
            }
        }

        Debug.Log("Download..." + url + " Size:" + _total);

        _isDownloading = true;

        var folder = System.IO.Path.GetDirectoryName(localUrl);
        if (!Directory.Exists(localUrl))
        {
            Directory.CreateDirectory(folder);
        }

        var tempLocalUrl = localUrl + "_";

        if (_fs != null)
            _fs.Close();

        // Any earlier file is deleted first because FileMode.CreateNew throws when the file
        // exists. Each download therefore starts from an empty file.
        if (isZip)
        {
            if (System.IO.File.Exists(localUrl))
            {
                System.IO.File.Delete(localUrl);
            }

            _fs = new FileStream(localUrl, FileMode.CreateNew);
        }
        else
        {
            if (System.IO.File.Exists(tempLocalUrl))
            {
                System.IO.File.Delete(tempLocalUrl);
            }

            _fs = new FileStream(tempLocalUrl, FileMode.CreateNew);
        }

        _downloader = new WebRequestDownloader(_total, url, host, _fs, loadProgress);
        // Waits until the web request finishes. Errors are shown through _downloader.isError.
        yield return _downloader;
        _downloader.Dispose();

        if (_fs != null)
        {
            _fs.Close();
            _fs.Dispose();
        }

        _fs = null;

        try
        {
            // On failure both the partial temp file and the target are deleted, so nothing half
            // written stays behind.
            if (_downloader.isError)
            {
                _isDownloading = false;
                _isError = true;

                if (System.IO.File.Exists(tempLocalUrl))
                {
                    System.IO.File.Delete(tempLocalUrl);
                }

                if (System.IO.File.Exists(localUrl))
                {
                    System.IO.File.Delete(localUrl);
                }

                if (loadFail != null)
                    loadFail();

                yield break;
            }

            if (_request != null)
            {
                _request.Dispose();
            }
        }
        catch
        {
            // ignored
        }

        // Zip files are already at their final path, and per-file updates leave the "_" file for
        // OnUpdateResource to rename after all succeed.
        if (autoMoveFile && !_isError && !isZip)
        {
            if (System.IO.File.Exists(tempLocalUrl))
            {
                if (System.IO.File.Exists(localUrl))
                {
                    System.IO.File.Delete(localUrl);
                }

                System.IO.File.Move(tempLocalUrl, localUrl);
            }
        }

        _isDownloading = false;
        _isError = false;
        _downloader = null;

        if (loadComplete != null)
            loadComplete();
    }
}

/// <summary>
/// Yield instruction that streams a GET response into a given FileStream, reporting progress
/// through CustomDownLoadHandler.
/// </summary>
internal class WebRequestDownloader : BaseDownloader
{
    private bool _isLoading = false;

    private CustomDownLoadHandler _handler;

    private UnityEngine.Networking.UnityWebRequest _request;

    public WebRequestDownloader(int total, string url, string host, FileStream fs, Action<float> OnProgress)
    {
        _isLoading = true;

        _request = UnityEngine.Networking.UnityWebRequest.Get(url);
        // A 1024-byte buffer goes to DownloadHandlerScript, which delivers the body in chunks of
        // at most that size to ReceiveData.
        _handler = new CustomDownLoadHandler(fs, new byte[1024], total);
        _handler.onProgressAction = OnProgress;
        _request.downloadHandler = _handler;
        // An empty Accept-Encoding header asks the server for the body without content encoding,
        // so the bytes written are the file itself.
        _request.SetRequestHeader("Accept-Encoding", string.Empty);

        _request.Send();
    }

    /// <summary>
    /// Unity polls this each frame. It stays true until the request finishes, and a network error
    /// sets the inherited error flag.
    /// </summary>
    public override bool keepWaiting
    {
        get
        {
            if (_request.isDone)
            {
                if (_request.isError)
                {
                    _isError = true;
                }

                _isLoading = false;
            }

            return _isLoading;
        }
    }

    public override void Dispose()
    {
        try
        {
            if (_request != null)
            {
                _request.Dispose();
                _request = null;
            }
        }
        catch
        {
            // ignored
        }
    }
}

/// <summary>
/// Writes each received chunk to the stream and tracks the byte count, so progress can be given as
/// a fraction of the expected total.
/// </summary>
internal class CustomDownLoadHandler : UnityEngine.Networking.DownloadHandlerScript
{
    private FileStream _fs;

    /// <summary>
    /// Bytes in the file so far. It starts at the stream's length when the handler is created.
    /// </summary>
    private long _length;
    private long _total;

    public Action<float> onProgressAction;

    public CustomDownLoadHandler()
    { }

    public CustomDownLoadHandler(byte[] buffer) : base(buffer)
    { }

    /// <summary>
    /// Stream length at creation, kept as the base that the server's content length is added to.
    /// </summary>
    private long _tempLen;

    /// <summary>
    /// Starts writing at the current end of the stream. For example, a stream already holding 400
    /// bytes is appended to from byte 400.
    /// </summary>
    public CustomDownLoadHandler(FileStream fs, byte[] buffer, long totalSize = 0) : base(buffer)
    {
        _total = totalSize;

        _fs = fs;

        _length = _fs.Length;
        _tempLen = _length;

        _fs.Seek(_length, SeekOrigin.Begin);
    }

    /// <summary>
    /// Returns 0 while the total is unknown or has been passed. For example, 250 of 1000 bytes
    /// gives 0.25.
    /// </summary>
    protected override float GetProgress()
    {
        if (_total == 0)
        {
            return 0;
        }

        if (_length > _total)
        {
            return 0;
        }

        return (float)_length / _total;
    }

    /// <summary>
    /// Returning false tells Unity to stop the download. This happens on an empty chunk or once the
    /// expected total has been reached.
    /// </summary>
    protected override bool ReceiveData(byte[] bytes, int dataLength)
    {
        if (bytes == null || bytes.Length < 1)
        {
            return false;
        }

        if ((_total > 0) && (_length >= _total))
        {
            return false;
        }

        if (_fs != null)
        {
            _fs.Write(bytes, 0, dataLength);
        }

        _length += dataLength;

        if (onProgressAction != null)
        {
            onProgressAction(GetProgress());
        }

        return true;
    }

    /// <summary>
    /// Replaces any total taken from zip meta with the starting length plus the server's content
    /// length. For example, 400 existing bytes and a 600-byte response give 1000.
    /// </summary>
    protected override void ReceiveContentLength(int contentLength)
    {
        _total = _tempLen + contentLength;
    }
}

/// <summary>
/// Yield instruction for a buffered GET that counts as failed when the request errors or when no
/// answer comes within the timeout.
/// </summary>
internal class TimeoutWebRequest : CustomYieldInstruction
{
    private bool _isLoading = false;
    private float _timeout;
    private float _time;
    private bool _isError = false;

    private UnityEngine.Networking.UnityWebRequest _request;

    public TimeoutWebRequest(string url, float timeout = 15)
    {
        _isLoading = true;

        _timeout = timeout;
        // Real time since startup is used, so the timeout ignores Time.timeScale and pauses of
        // game time.
        _time = Time.realtimeSinceStartup;
        _request = UnityEngine.Networking.UnityWebRequest.Get(url);
        _request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
        // The buffer handler is kept alive after the request is disposed, and Dispose below
        // releases it itself. Callers read downloadHandler.text before calling Dispose.
        _request.disposeDownloadHandlerOnDispose = false;
        _request.SetRequestHeader("Accept-Encoding", string.Empty);

        _request.Send();
    }

    public bool isError { get { return _isError; } }

    public UnityEngine.Networking.UnityWebRequest request { get { return _request; } }

    /// <summary>
    /// On timeout the request is only marked as failed and is not aborted here. The caller's
    /// Dispose releases it.
    /// </summary>
    public override bool keepWaiting
    {
        get
        {
            if (_request.isDone)
            {
                if (_request.isError)
                {
                    _isLoading = false;
                    _isError = true;
                }
                else
                {
                    _isLoading = false;
                }
            }
            else
            {
                if (Time.realtimeSinceStartup - _time > _timeout)
                {
                    _isLoading = false;
                    _isError = true;
                }
            }

            return _isLoading;
        }
    }

    public void Dispose()
    {
        try
        {
            if (_request != null)
            {
                _request.downloadHandler.Dispose();
                _request.Dispose();
                _request = null;
            }
        }
        catch
        {
            // ignored
        }
    }
}
/// <summary>
/// Common base for downloaders: subclasses set _isError, and callers read it through isError after
/// waiting. Dispose does nothing unless a subclass overrides it.
/// </summary>
internal abstract class BaseDownloader : CustomYieldInstruction
{
    protected bool _isError;

    public bool isError
    {
        get
        {
            return _isError;
        }
    }

    public virtual void Dispose()
    { }
}
