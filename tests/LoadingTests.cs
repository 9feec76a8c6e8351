/*
 * Shows the loading screen for a scene and pumps the game until it removes itself, logging each
 * lifecycle event in order. Show answers OnLoadStart by marking the Lua side ready, and the tests
 * check the event order, the active scene and the state left behind, with and without an
 * interstitial ad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class LoadingTests
{
    readonly List<string> log = new List<string>();

    /// <summary>
    /// Creates the screen as the game does, with the Lua side ready once it is up, and runs it until removed.
    /// </summary>
    Loading Show(bool showAd)
    {
        Application.persistentDataPath = Game.NewFolder();
        Game.Write(Application.persistentDataPath, "jalmetra0034/story_scene.unity3d", "");
        var loading = Loading.Create("Story", 0f, showAd);
        loading.OnLoadStart += (Loading l) => { log.Add("start"); l.isLuaReady = true; };
        loading.OnLoading += (Loading l) => log.Add("loading");
        loading.OnLoadEnd += (Loading l) => log.Add("end " + SceneManager.GetActiveScene().name);
        loading.OnRemoved += (Loading l) => log.Add("removed");
        Assert.True(InputUtil.isOnUI);
        // While a screen is up, Create returns that same instance rather than making a second one,
        // whatever scene is named.
        Assert.Same(loading, Loading.Create("Other"));
        Game.RunUntil(() => log.Contains("removed"));
        return loading;
    }

    [Fact]
    public void LoadingShowsLoadsTheSceneAndGoes()
    {
        var scene = SceneManager.GetActiveScene().name;

        var loading = Show(false);
        Assert.Equal(new[] { "start", "loading", "end Story", "removed" }, log);
        Assert.Equal("Story", SceneManager.GetActiveScene().name);
        Assert.Equal(scene, Loading.prevSceneName);
        Assert.Same(Camera.main, loading.canvas.worldCamera);
        Assert.Null(Loading.current);
        Assert.False(InputUtil.isOnUI);
        // Unity's overloaded == reports a destroyed object as null, so this checks the screen's
        // object was destroyed.
        Assert.True(loading == null);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WithAnAdTheInterstitialIsWaitedForUnlessAdsAreRemoved(bool adsRemoved)
    {
        PluginManager.Instance.IsAdRemovedByIAP = adsRemoved;
        PluginManager.Instance.OnAdsWillRemoveHandler += (AdType adType) => log.Add("ad closed " + adType);
        try
        {
            Show(true);
        }
        finally
        {
            PluginManager.Instance.IsAdRemovedByIAP = false;
        }

        var expected = new List<string> { "start", "loading", "end Story", "removed" };
        // When ads are kept, the interstitial is expected to close after the scene has loaded and
        // before the screen is removed.
        if (!adsRemoved)
            expected.Insert(3, "ad closed Interstitial");
        Assert.Equal(expected, log);
    }
}
