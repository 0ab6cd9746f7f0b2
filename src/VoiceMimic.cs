/*
 * While the local avatar lives and nothing is replaying, Update reads the looping microphone clip
 * in fixed chunks and feeds them to Listen, which groups loud stretches into phrases; EndPhrase
 * trims trailing silence and stores each phrase as a clip, keeping the newest few. StartReplay
 * stops listening and plays the newest clips one after another from a 3D source on the avatar's
 * head. While Replaying is true, Update keeps the microphone off, so the replay is not recorded
 * again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VashtaNerada
{
    // Keeps the last phrases the local player spoke into the microphone, and plays them back to them, a little lower.
    internal class VoiceMimic : MonoBehaviour
    {
        /// <summary>
        /// All thresholds in seconds become sample counts through this rate: EndSilence is 6400
        /// samples and MaxPhrase 64000.
        /// </summary>
        const int Frequency = 16000;
        const int MicSeconds = 10;
        const int KeepPhrases = 5;
        const float Loud = 0.02f;          // mean loudness of a spoken stretch
        const float EndSilence = 0.4f;     // seconds of silence that end a phrase
        const float MaxPhrase = 4f;        // seconds at most in one phrase
        const float Pitch = 0.9f;

        public static VoiceMimic Current;
        public bool Replaying { get; private set; }

        readonly List<AudioClip> phrases = new List<AudioClip>();
        readonly List<float> phrase = new List<float>();
        AudioClip mic;
        string device;
        int readPos;
        int silent;
        /// <summary>
        /// 16000 / 20 = 800 samples, so each chunk is 50 ms.
        /// </summary>
        readonly float[] chunk = new float[Frequency / 20];
        AudioSource voice;

        void Awake()
        {
            Current = this;
        }

        void Update()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            bool alive = me && !me.deadSet && !me.isDisabled;
            if (!alive || Replaying)
            {
                // Stopping here also stores any unfinished phrase, since StopListening ends it.
                StopListening();
                return;
            }
            if (!mic)
            {
                if (Microphone.devices.Length == 0) return;
                device = Microphone.devices[0];
                // The clip loops over a 10 s buffer of 160000 samples; readPos restarts at 0
                // because a new recording starts at the clip's start.
                mic = Microphone.Start(device, true, MicSeconds, Frequency);
                readPos = 0;
                if (!mic) return;
            }
            int pos = Microphone.GetPosition(device);
            // Adding the clip length handles wrap-around: with 160000 samples, readPos 159500 and
            // pos 100, waiting is 600, under one chunk, so nothing is read yet.
            int waiting = (pos - readPos + mic.samples) % mic.samples;
            while (waiting >= chunk.Length)
            {
                mic.GetData(chunk, readPos);
                readPos = (readPos + chunk.Length) % mic.samples;
                waiting -= chunk.Length;
                Listen(chunk);
            }
        }

        // Phrases are stretches above the loudness threshold, each ended by a short silence or by its length.
        void Listen(float[] samples)
        {
            float sum = 0f;
            foreach (float s in samples) sum += Mathf.Abs(s);
            // A chunk is loud when its mean absolute amplitude exceeds 0.02.
            bool loud = sum / samples.Length > Loud;
            // Quiet chunks before any speech are thrown away, so a phrase starts at its first loud
            // chunk.
            if (!loud && phrase.Count == 0) return;
            phrase.AddRange(samples);
            // Quiet chunks inside a phrase are still kept, so short pauses stay in it; silent
            // counts the quiet samples since the last loud chunk.
            silent = loud ? 0 : silent + samples.Length;
            // Example: eight quiet chunks in a row give 8 × 800 = 6400 samples, enough to end the
            // phrase.
            if (silent >= EndSilence * Frequency) EndPhrase();
            else if (phrase.Count >= MaxPhrase * Frequency) EndPhrase();
        }

        void EndPhrase()
        {
            // Trailing quiet samples are cut off, whichever rule ended the phrase.
            int length = phrase.Count - silent;
            if (length > 0)
            {
                AudioClip clip = AudioClip.Create("NeradaMimic", length, 1, Frequency, false);
                clip.SetData(phrase.GetRange(0, length).ToArray(), 0);
                phrases.Add(clip);
                // The oldest clip is dropped, so at most five are kept.
                if (phrases.Count > KeepPhrases) phrases.RemoveAt(0);
                Plugin.Log.LogInfo($"Voice kept: a phrase of {clip.length:0.0} s.");
            }
            phrase.Clear();
            silent = 0;
        }

        void StopListening()
        {
            if (!mic) return;
            Microphone.End(device);
            mic = null;
            if (phrase.Count > 0) EndPhrase();
        }

        public bool StartReplay(int count)
        {
            StopListening();
            if (phrases.Count == 0) return false;
            // The newest count clips are taken, oldest first: with five stored and count 2 this is
            // GetRange(3, 2); a count above the stored number takes them all.
            StartCoroutine(Replay(phrases.GetRange(Mathf.Max(0, phrases.Count - count), Mathf.Min(count, phrases.Count))));
            return true;
        }

        IEnumerator Replay(List<AudioClip> clips)
        {
            Replaying = true;
            PlayerAvatar me = PlayerAvatar.instance;
            // Falls back to the avatar's root, then to this object, when the head transform is
            // missing.
            Transform head = me && me.playerAvatarVisuals && me.playerAvatarVisuals.TTSTransform ? me.playerAvatarVisuals.TTSTransform : me ? me.transform : transform;
            if (!voice)
            {
                voice = new GameObject("NeradaMimicVoice").AddComponent<AudioSource>();
                // A full spatial blend makes the voice sound from the source's place, and the
                // pitch plays it a little lower.
                voice.spatialBlend = 1f;
                voice.pitch = Pitch;
            }
            // The source is re-parented on each replay, at the head's origin, so it follows the
            // current avatar.
            voice.transform.SetParent(head, false);
            foreach (AudioClip clip in clips)
            {
                voice.clip = clip;
                voice.Play();
                while (voice && voice.isPlaying) yield return null;
            }
            Replaying = false;
        }
    }
}
