// Stand-ins for the native SDK, the ad SDK and analytics behind PluginManager: no device, no ads and
// no analytics service here; each call is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class InternalSDK
{
    public bool isTestMode()
    {
        return LuaFramework.AppConst.DebugMode;
    }

    public bool isInCN()
    {
        return CultureInfo.CurrentCulture.Name.EndsWith("CN");
    }

    public void makeToast(string text)
    {
        Debug.Log("Toast: " + text);
    }
}

public class AdsPlugin
{
    /// <summary>
    /// Raised when an ad closes.
    /// </summary>
    public event Action<AdType> OnAdClosed;

    /// <summary>
    /// Shows the ad; an interstitial is closed on the next frame.
    /// </summary>
    public bool ShowAd(AdType adType)
    {
        Debug.Log("Ad shown: " + adType);
        if (adType == AdType.Interstitial)
        {
            Engine.EachFrame(() =>
            {
                Debug.Log("Ad closed: " + adType);
                if (OnAdClosed != null)
                    OnAdClosed(adType);
                return false;
            });
        }

        return true;
    }
}

public class AnalyticsPlugin
{
    public void SendEvent(string eventName, Dictionary<string, string> parameters)
    {
        var text = new List<string>();
        foreach (var kv in parameters)
        {
            text.Add(kv.Key + "=" + kv.Value);
        }

        Debug.Log("Analytics: " + eventName + " " + string.Join(",", text));
    }
}
