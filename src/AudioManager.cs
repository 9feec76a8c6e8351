/*
 * Keeps one manager on a lazily created object that survives scene loads; Awake runs when the
 * component is added and gives it the background-music source. Each sound effect is loaded by name
 * at once, waits delay seconds in a coroutine, then plays from its own newly added AudioSource on
 * the same object.
 */
using System.Collections;
using UnityEngine;

public sealed class AudioManager : MonoBehaviour
{
    private static AudioManager m_instance;
    public static AudioManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                var go = new GameObject("[AudioManager]");

                m_instance = go.AddComponent<AudioManager>();
            }

            return m_instance;
        }
    }

    private AudioSource _bgMusic;

    private void Awake()
    {
        DontDestroyOnLoad(gameObject);
        _bgMusic = gameObject.AddComponent<AudioSource>();
    }

    public void PlayBgMusic(AudioClip clip, bool loop)
    {
        _bgMusic.clip = clip;
        _bgMusic.loop = loop;
        _bgMusic.Play();
    }

    public void PlaySoundEffect(string clipName, float volume, float delay, bool loop)
    {
        StartCoroutine(PlayLater(Resources.Load<AudioClip>(clipName), volume, delay, loop));
    }

    private IEnumerator PlayLater(AudioClip clip, float volume, float delay, bool loop)
    {
        yield return new WaitForSeconds(delay);

        var source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.loop = loop;
        source.Play();
    }
}
