/*
 * Holds one lazily created set of SDK, ads and analytics objects and relays each ad close from the
 * ads plugin to OnAdsWillRemoveHandler with the ad's type. The relay is hooked once in the private
 * constructor and reads the event when it fires, so handlers added later still get it.
 */
using System;

public enum AdType
{
    Loading,
    Interstitial
}

public sealed class PluginManager
{
    private static PluginManager m_instance;
    public static PluginManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new PluginManager();
            }

            return m_instance;
        }
    }

    public InternalSDK internalSDk = new InternalSDK();
    public AdsPlugin adsPlugin = new AdsPlugin();
    public AnalyticsPlugin analyticsPlugin = new AnalyticsPlugin();

    /// <summary>
    /// The remove-ads purchase. No purchase is made here.
    /// </summary>
    public bool IsAdRemovedByIAP { get; set; }

    public event Action<AdType> OnAdsWillRemoveHandler;

    private PluginManager()
    {
        adsPlugin.OnAdClosed += (AdType adType) =>
        {
            if (OnAdsWillRemoveHandler != null)
                OnAdsWillRemoveHandler(adType);
        };
    }
}
