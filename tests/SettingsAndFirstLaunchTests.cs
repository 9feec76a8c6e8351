/*
 * Checks two startup behaviours: SetConfig drops any setting missing from the new JSON, and
 * InitGame copies the packaged list's changed files and the Lua bundles from streaming assets into
 * the data folder, then records the resVersion so a later start with the same version does no
 * copying.
 */
using System.Collections.Generic;
using System.IO;
using LuaFramework;
using UnityEngine;
using Xunit;

public class SettingsAndFirstLaunchTests
{
    [Fact]
    public void SetConfigReplacesTheWholeConfig()
    {
        AppConst.SetConfig("{\"wrapVersion\": 3, \"resVersion\": 7, \"test_cloudflare\": true}");
        AppConst.SetConfig("{\"resVersion\": 8}");

        // wrapVersion and test_cloudflare were absent from the second JSON, so they read back as 0
        // and false rather than 3 and true.
        Assert.Equal(0, AppConst.wrapVersion);
        Assert.Equal(8, AppConst.resVersion);
        Assert.False(AppConst.isTestCloudFlare);
    }

    [Fact]
    public void InitCopiesChangedFilesOnceForAResVersion()
    {
        AppConst.SetConfig("{\"resVersion\": 5}");
        Application.streamingAssetsPath = Game.NewFolder();
        // Twelve Lua bundles are packaged, each holding its own name, so a copied bundle can be
        // recognised by its content.
        var bundles = new[] { "lua", "lua_cjson", "lua_comm", "lua_jit", "lua_lpeg", "lua_misc", "lua_protobuf", "lua_socket",
            "lua_system", "lua_system_injection", "lua_system_reflection", "lua_unityengine" };
        foreach (var bundle in bundles)
        {
            Game.Write(Application.streamingAssetsPath, "lua/" + bundle + ".unity3d", bundle);
        }

        var list = "";
        foreach (var file in new[] { "a/new.unity3d", "a/changed.unity3d", "a/same.unity3d" })
        {
            Game.Write(Application.streamingAssetsPath, file, file);
            list += file + "|" + Util.md5file(Path.Combine(Application.streamingAssetsPath, file)) + "\n";
        }

        Game.Write(Application.streamingAssetsPath, "mainapp.txt", list);
        var log = new List<string>();
        var downloader = Game.Downloader(log);
        var data = Application.persistentDataPath;
        Game.Write(data, "a/changed.unity3d", "old");
        Game.Write(data, "a/same.unity3d", "a/same.unity3d");
        // Same content with an old write time: if InitGame rewrote this file the year check below
        // would fail, so a file whose MD5 matches must be skipped.
        File.SetLastWriteTimeUtc(Path.Combine(data, "a/same.unity3d"), new System.DateTime(2001, 1, 1));

        downloader.InitGame();
        Game.RunUntil(() => log.Contains("complete mainapp"));

        Assert.Equal("a/new.unity3d", File.ReadAllText(Path.Combine(data, "a/new.unity3d")));
        Assert.Equal("a/changed.unity3d", File.ReadAllText(Path.Combine(data, "a/changed.unity3d")));
        Assert.Equal(2001, File.GetLastWriteTimeUtc(Path.Combine(data, "a/same.unity3d")).Year);
        Assert.Equal("lua_jit", File.ReadAllText(Path.Combine(data, "lua/lua_jit.unity3d")));
        Assert.Equal(list, File.ReadAllText(Path.Combine(data, "mainapp.txt")));
        Assert.Equal(5, PlayerPrefs.GetInt("MiniVersion", 0));
        Assert.Contains("progress", log);

        // The next start, with the same resVersion, completes at once without copying.
        File.Delete(Path.Combine(data, "lua/lua_jit.unity3d"));
        log.Clear();
        downloader.InitGame();
        // The log is read right after InitGame returns, with no pumping, and the bundle deleted
        // above is expected to stay missing.
        Assert.Equal(new[] { "complete mainapp" }, log);
        Assert.False(File.Exists(Path.Combine(data, "lua/lua_jit.unity3d")));
    }
}
