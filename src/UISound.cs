/*
 * Downloads an OGG Vorbis clip from a URL and plays it on one of two audio sources that last
 * across scenes, one for music and one for sounds. PlayFromUrl starts the coroutine that fetches
 * the clip. The coroutine picks the source from the tp string and starts it at volume 0 before
 * handing it to FadeAudioSource.StartFade.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class UISound : MonoBehaviour
{
    public static UISound instance;
    public AudioSource music;
    public AudioSource sound;
    // Start is called before the first frame update
    void Start()
    {
        instance = this;
        // The object survives scene loads, so instance keeps pointing at a live component after
        // the first scene.
        DontDestroyOnLoad(gameObject);
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void PlayFromUrl(string url, string tp = "sound"){
        StartCoroutine(GetAudioClip(url, tp));
    }

    IEnumerator GetAudioClip(string url, string tp = "sound")
    {
        using(var www = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
           {
                      Debug.Log("Getting audio clip...");
                                yield return www.SendWebRequest();
                                         if(www.isNetworkError || www.isHttpError)
       {
            Debug.Log(www.error);
       }
       else
       {
           Debug.Log("Done");
           AudioClip myClip = DownloadHandlerAudioClip.GetContent(www);
          
            // Only "music" and "sound" pick a source; any other tp downloads the clip and then
            // drops it.
            if(tp == "music"){
              instance.music.clip = myClip;
              instance.music.volume = 0;
              instance.music.Play();
              StartCoroutine(FadeAudioSource.StartFade(instance.music, 5.0f, 1));
            }else if(tp == "sound"){
                instance.sound.clip = myClip;
                instance.sound.volume = 0;
                instance.sound.Play();
              StartCoroutine(FadeAudioSource.StartFade(instance.sound, 5.0f, 1));
            }
           
           }
           }
    }
}
