using UnityEngine;

/// <summary>
/// The video's audio source kept in step with the frames: Sync puts the audio time at frameIndex /
/// fps. Every call does nothing while no audio source is attached.
/// </summary>
public class AttachedAudio
{
	public AudioSource attachedAudioSource;
	public float fps = 30f;
	public float frameIndex;

	public void Sync()
	{
		if (attachedAudioSource && attachedAudioSource.clip) {
			attachedAudioSource.time = frameIndex / fps;
		}
	}

	public void UnMute()
	{
		if (attachedAudioSource) {
			attachedAudioSource.mute = false;
		}
	}

	public void Play()
	{
		if (attachedAudioSource && !attachedAudioSource.isPlaying) {
			attachedAudioSource.Play();
		}
	}

	public void Stop()
	{
		if (attachedAudioSource) {
			attachedAudioSource.Stop();
		}
	}
}
