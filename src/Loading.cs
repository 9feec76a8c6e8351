/*
 * Shows a loading overlay that survives scene changes, waits and plays a bat animation or music,
 * then loads the next scene once the Lua side reports ready and the scene's asset bundle has
 * loaded. Create reuses the static current when it is set and otherwise instantiates a new
 * overlay. Start leads into LoadNextScene through the bundle callback. LoadNextScene loads the
 * scene asynchronously, re-aims the canvas at the new main camera, raises OnLoadEnd and calls
 * Remove. Remove fades out, may wait for an interstitial ad, raises OnRemoved and destroys the
 * overlay.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;
using DG.Tweening;

public class Loading : MonoBehaviour
{
	public static Loading current;
    public bool isLuaReady = false;
    public Canvas canvas;
    public UnityEngine.UI.Image block;
	public GameObject content;
    public float delay;
	public float nextDelay;
	public string nextScene;
	public bool isLaunchLoading = false;
	public float tweenTime = 0.5f;
	static int count = 0;
	public AudioClip backGroundMusic;

	public event System.Action<Loading> OnLoadStart;
	public event System.Action<Loading> OnLoading;
	public event System.Action<Loading> OnLoadEnd;
	public event System.Action<Loading> OnRemoved;
	public static string prevSceneName = string.Empty;

	AsyncOperation m_ao;
	UnityEngine.UI.Image m_canvasBlock;
	public GameObject batAnim;
	public GameObject studioAnim;

	bool m_ShowAd;
	bool m_InterstitialAdsIsShow;

	void Awake ()
	{
        // Create sets nextScene after Instantiate, and Awake has already run by then, so this
        // default only holds for overlays not made through Create.
        nextScene = "JALMETRA0034_Story";
        DontDestroyOnLoad(gameObject);
		Vector3 pos = transform.position;
		pos.z = Camera.main.transform.position.z + Camera.main.nearClipPlane - 100f;
		transform.position = pos;
		current = this;
		// Input is treated as on UI while the overlay lives; RemoveAnim clears it.
		InputUtil.isOnUI = true;
		if(batAnim)
		{
			batAnim.SetActive(false);
		}
	}

	IEnumerator Start ()
	{
		canvas.worldCamera = Camera.main;
        // Places the overlay one unit past the near clip plane along z. For example, a camera at z
        // -10 with near plane 0.3 gives z -8.7.
        this.transform.position = new Vector3(0f, 0f, Camera.main.nearClipPlane + 1f + Camera.main.transform.position.z);
        block.color = new Color(0, 0, 0, 0);

		yield return new WaitForSeconds (delay);

		// Starting the bat at zero scale and restoring it after the frame ends keeps it hidden for
		// the first rendered frame.
		if(!isLaunchLoading && batAnim)
		{
			AudioManager.Instance.PlaySoundEffect("UI/batfly", 1, 0f, true);
			batAnim.SetActive(true);
			Vector3 sc = batAnim.transform.localScale;
			batAnim.transform.localScale = Vector3.zero;
			yield return new WaitForEndOfFrame();
			batAnim.transform.localScale = sc;
			yield return new WaitForSeconds(1.5f);
		}
		else if(backGroundMusic != null)
		{
			AudioManager.Instance.PlayBgMusic(backGroundMusic, true);
		}

		if (OnLoadStart != null) 
		{
			OnLoadStart (this);
		}

		if(!string.IsNullOrEmpty(nextScene))
        {
            // Polls once per frame; the scene load waits until some other code sets isLuaReady.
            while (!isLuaReady)
            {
                yield return null;
            }
            // For example, nextScene "HomePage" gives "jalmetra0034/homepage_scene.unity3d".
            string bundleName = string.Format("{0}/{1}_scene.unity3d", "jalmetra0034", nextScene.ToLower());
            LuaFramework.AssetBundleManager.Instance.LoadAsset(bundleName, (AssetBundle ab) =>
            {
                StartCoroutine(LoadNextScene());
            }, null);
        }
    }


	IEnumerator LoadNextScene()
	{
		// Captured before the load replaces the active scene.
		prevSceneName = SceneManager.GetActiveScene().name;
		Messenger.Cleanup();

		if(batAnim)
		{
			Destroy(batAnim);
		}

		if(studioAnim)
		{
			studioAnim.SetActive(true);
			Resources.UnloadUnusedAssets();
			yield return new WaitForSeconds(3f);
		}

		if(nextDelay > 0)
		{
			yield return new WaitForSeconds(nextDelay);
		}

		// The waits add up. With studioAnim set, nextDelay 1 and "HomePage", 3 + 1 + 2 gives 6
		// seconds before loading starts.
		if (nextScene.Equals("HomePage"))
		{
			yield return new WaitForSeconds(2f);
		}

		if (OnLoading != null) 
		{
			OnLoading (this);
		}

		m_ao = SceneManager.LoadSceneAsync (nextScene);

		while (!m_ao.isDone) 
		{
			yield return 0;
		}

		// Camera.main may now belong to the new scene, so the canvas camera and position are
		// computed again.
		canvas.worldCamera = Camera.main;
		this.transform.position = new Vector3(0f, 0f, Camera.main.nearClipPlane + 1f + Camera.main.transform.position.z);

		yield return new WaitForEndOfFrame();

		m_ao = null;

		if (OnLoadEnd != null) 
		{
			OnLoadEnd (this);
		}

		Remove();
        PluginManager.Instance.adsPlugin.ShowAd(AdType.Loading);
    }

	public void Remove()
	{
		StartCoroutine (RemoveAnim ());
	}

	IEnumerator RemoveAnim()
	{
		// Without an ad, the block fades to black before content is destroyed and fades back
		// after. With an ad, both fades are skipped.
		if(!m_ShowAd)
		{
        	yield return this.block.DOFade(1f, tweenTime).WaitForCompletion();
		}
		// The wait flag is set at once unless an interstitial is actually shown. In that case the
		// ad's removal handler sets it.
		if (!PluginManager.Instance.IsAdRemovedByIAP && m_ShowAd)
        {
            if (PluginManager.Instance.adsPlugin.ShowAd(AdType.Interstitial))
            {
                PluginManager.Instance.OnAdsWillRemoveHandler += this.OnInterstitialAdsAdsRemoved;
            }
            else
            {
                m_InterstitialAdsIsShow = true;
            }
        }
        else
        {
            m_InterstitialAdsIsShow = true;
        }

        while (!m_InterstitialAdsIsShow)
        {
            yield return new WaitForEndOfFrame();
        }

        Destroy(content);
        if(!m_ShowAd)
        {
            yield return this.block.DOFade(0f, tweenTime).WaitForCompletion();
        }
        // Clearing current lets the next Create build a fresh overlay.
        current = null;

		if(OnRemoved != null)
		{
			OnRemoved(this);
		}

		Destroy(gameObject);
		InputUtil.isOnUI = false;
        if(m_canvasBlock)
        {
            Destroy(m_canvasBlock.gameObject);
        }
	}

    public void OnInterstitialAdsAdsRemoved(AdType adType)
    {
        // Unsubscribing makes the handler fire only once per shown ad.
        PluginManager.Instance.OnAdsWillRemoveHandler -= this.OnInterstitialAdsAdsRemoved;
        m_InterstitialAdsIsShow = true;
    }

    void AddCanvasBlock()
	{
		GameObject go = new GameObject("___block");
		m_canvasBlock = go.AddComponent<UnityEngine.UI.Image>();
		m_canvasBlock.color = new Color(0, 0, 0, 0);
		m_canvasBlock.rectTransform.sizeDelta = new Vector2(2048, 2048);
		go.transform.SetParent (GameObject.FindGameObjectWithTag ("Canvas").transform);
		go.transform.localScale = Vector3.one;
		go.transform.localPosition = Vector3.zero;
	}

	/// <summary>
	/// When an overlay already exists, it is returned as is and the new arguments are ignored.
	/// </summary>
	public static Loading Create(string nextScene, float delay = 0f, bool showAd = false)
	{
		if(current == null)
		{
			Loading loading = GameObject.Instantiate(Resources.Load<Loading>("Loading"));
			loading.nextScene = nextScene;
			loading.delay = delay;
			loading.m_ShowAd = showAd;
			return loading;
		}
		return current;
    }
}
