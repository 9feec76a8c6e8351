using UnityEngine;

public class ResManager
{
    /// <summary>
    /// The streaming assets folder as a URL that WWW reads, ending in "/".
    /// </summary>
    public static string streamingAssetPath
    {
        get
        {
            return Application.platform == RuntimePlatform.Android
                ? Application.streamingAssetsPath + "/"
                : "file://" + Application.streamingAssetsPath + "/";
        }
    }
}
