using System.Collections;
using UnityEngine;

/// <summary>
/// Fades the volume of an audio source.
/// </summary>
public static class FadeAudioSource
{
    /// <summary>
    /// Moves the volume of the audio source from its current value to the target volume over the
    /// duration, a step each frame (run it as a coroutine).
    /// </summary>
    /// <param name="audioSource">The audio source.</param>
    /// <param name="duration">The fade duration in seconds.</param>
    /// <param name="targetVolume">The volume at the end of the fade.</param>
    public static IEnumerator StartFade(AudioSource audioSource, float duration, float targetVolume)
    {
        float currentTime = 0f;
        float startVolume = audioSource.volume;
        while (currentTime < duration)
        {
            currentTime += Time.deltaTime;
            audioSource.volume = Mathf.Lerp(startVolume, targetVolume, currentTime / duration);
            yield return null;
        }
        audioSource.volume = targetVolume;
    }
}
