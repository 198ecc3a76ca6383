/*
 * Wraps the XNA XACT audio objects in one static class. Initialize loads the global settings file,
 * two wave banks and two sound banks, and fills a pool of reusable Sound wrappers. Update must run
 * every frame: it advances and recycles pooled sounds, restarts the current music cue when it
 * stops, and ticks the engine. Music comes from the streaming sound bank (index 1) as the single
 * cue in m_MusicTrack, while one-shot effects come from the memory bank (index 2) and each takes a
 * pooled Sound. Most methods return early while m_AudioEngine is null, which is the state before
 * Initialize and after Dispose or a failed load.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Collections.Generic;
using System;
namespace DarkQuestSilverlight
{
    public static class XactEngine
    {
        public interface IAudioEmitter
        {
            Vector3 Position { get; }
            Vector3 Forward { get; }
            Vector3 Up { get; }
            Vector3 Velocity { get; }
        }

        private static AudioEngine m_AudioEngine;
        private static WaveBank[] m_WaveBanks;
        private static SoundBank[] m_SoundBanks;
        private static AudioCategory[] m_AudioCategories;
        private static AudioListener m_Listener;
        /// <summary>
        /// Sounds currently playing; each one comes from mFreeSounds and goes back there once
        /// Update finds it can be disposed.
        /// </summary>
        private static List<Sound> mSounds;
        /// <summary>
        /// Scratch list that Update fills and clears within a single call.
        /// </summary>
        private static List<Sound> mCuesRemovalHelper;
        private static List<Sound> mFreeSounds;
        private static Cue m_MusicTrack;
        /// <summary>
        /// Scene whose cue is fetched by its enum name, both on a scene change and when
        /// UpdateGameSoundtrack restarts the track.
        /// </summary>
        private static AmbientMusicId m_MusicTrackPlaying;

        public static AudioListener Listener
        {            
            get { return m_Listener; }
        }

        public static void Initialize()
        {
            //initialize XACT
            try
            {
                mSounds = new List<Sound>(150);
                mCuesRemovalHelper = new List<Sound>(150);
                mFreeSounds = new List<Sound>(150);
                // A list built with capacity 150 keeps that capacity until it holds 150 items, so
                // this loop creates exactly 150 Sounds. That is the most effects that can play at
                // once.
                for (int i = 0; i < mFreeSounds.Capacity; i++)
                {
                    mFreeSounds.Add(new Sound());
                }
                //getting main AudioEngine object
                m_AudioEngine = new AudioEngine("Content\\Audio\\DarkQuestXact.xgs");
                //creating AudioListener object
                m_Listener = new AudioListener();

                // Slot 0 of each bank array stays null. Slot 1 holds the streaming banks and slot
                // 2 the memory banks, and the other methods use those indices.
                m_WaveBanks = new WaveBank[3];
                m_SoundBanks = new SoundBank[3];
                m_AudioCategories = new AudioCategory[3];

                //getting pointer to WaveBank object stored in WaveBank[]
                m_WaveBanks[2] = new WaveBank(m_AudioEngine, "Content\\Audio\\MemoryBank.xwb");
                m_WaveBanks[1] = new WaveBank(m_AudioEngine, "Content\\Audio\\StreamingBank.xwb");

                //getting pointer to SoundBank object stored in SoundBank[]
                m_SoundBanks[1] = new SoundBank(m_AudioEngine, "Content\\Audio\\Streamingsounds.xsb");
                m_SoundBanks[2] = new SoundBank(m_AudioEngine, "Content\\Audio\\MemorySounds.xsb");

                //updating AudioEngine object
                m_AudioEngine.Update();
            }
            catch (Exception)
            {
                // If a load fails, the objects created so far are released and m_AudioEngine ends
                // up null, so later calls become no-ops. If the engine constructor itself threw,
                // Dispose returns at once.
                Dispose();
            }
        }

        //Dispose all xact objects

        public static void Dispose()
        {
            // Sound and wave banks are disposed before the engine that owns them.
            if (m_AudioEngine == null) return;

            if (m_WaveBanks != null)
            {
                for (int i = 0; i < m_WaveBanks.Length; i++)
                {
                    if (m_WaveBanks[i] != null)
                    {
                        m_WaveBanks[i].Dispose();
                        m_WaveBanks[i] = null;
                    }
                }
                m_WaveBanks = null;
            }

            if (m_SoundBanks != null)
            {
                for (int i = 0; i < m_SoundBanks.Length; i++)
                {
                    if (m_SoundBanks[i] != null)
                    {
                        m_SoundBanks[i].Dispose();
                        m_SoundBanks[i] = null;
                    }
                }
                m_SoundBanks = null;
            }

            m_Listener = null;

            if (m_AudioEngine != null)
            {
                m_AudioEngine.Dispose();
                m_AudioEngine = null;
            }
        }

        public static void PlaySceneMusic(AmbientMusicId scene, bool immediate)
        {
            if (m_AudioEngine == null) return;
            //*if stream was not played recently - myTrack pointer can be null*//
            //*in case of memory sounds - this is not necessary*//
            if (m_MusicTrack != null)
            {
                // With immediate set, the current track is cut off at once, even if it is the same
                // scene.
                if (immediate)
                {
                    m_MusicTrack.Stop(AudioStopOptions.Immediate);
                    m_MusicTrack.Dispose();
                    m_MusicTrack = null;
                }
                else
                {
                    // Without immediate, a track that is still playing wins: the call returns
                    // before m_MusicTrackPlaying changes, so the requested scene is dropped.
                    if (!m_MusicTrack.IsDisposed && m_MusicTrack.IsPlaying)
                        return;
                }
            }
            m_MusicTrackPlaying = scene;
            try
            {
                // Reached when the old track has stopped, or was disposed without being cleared.
                // It is released before the new cue replaces it.
                if (m_MusicTrack != null)
                {
                    m_MusicTrack.Stop(AudioStopOptions.Immediate);
                    m_MusicTrack.Dispose();
                    m_MusicTrack = null;
                }
                // The cue name is the enum value's ToString, so a value named Forest fetches the
                // cue "Forest".
                m_MusicTrack = m_SoundBanks[1].GetCue(m_MusicTrackPlaying.ToString());
                if (m_MusicTrack != null)
                    m_MusicTrack.Play(); //*PLAYB SOUNDBUFFER FROM SOUND BANK*//                
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log(e.ToString());
            }
        }
        /// <summary>
        /// Reports true when no track exists. It returns false while the engine is missing.
        /// </summary>
        public static bool IsMusicStopped()
        {
            if (m_AudioEngine == null) return false;
            if (m_MusicTrack != null)
            {
                if (m_MusicTrack.IsDisposed || m_MusicTrack.IsStopped)
                    return true;
            }
            else return true;
            return false;
        }

        public static void StopMusic()
        {
            if (m_AudioEngine == null) return;
            if (m_MusicTrack != null)
            {
                try
                {
                    if (!m_MusicTrack.IsDisposed)
                    {
                        // AsAuthored lets the cue end by its authored release rather than cutting
                        // off. Clearing the field also stops UpdateGameSoundtrack from restarting
                        // it.
                        m_MusicTrack.Stop(AudioStopOptions.AsAuthored);
                        m_MusicTrack.Dispose();
                        m_MusicTrack = null;
                        m_MusicTrackPlaying = AmbientMusicId.None;
                    }
                    else m_MusicTrack = null;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log(e.ToString());
                }
            }
        }

        /// <summary>
        /// Makes the music loop: when the current cue has stopped, a fresh cue for the same scene
        /// replaces it and starts playing.
        /// </summary>
        private static void UpdateGameSoundtrack(GameTime time)
        {
            if (m_AudioEngine == null) return;
            if (m_MusicTrack != null)
            {
                if (m_MusicTrack.IsStopped)
                {
                    m_MusicTrack = m_SoundBanks[1].GetCue(m_MusicTrackPlaying.ToString());
                    if (m_MusicTrack != null)
                        m_MusicTrack.Play();
                }
            }
        }

        public static void Update(GameTime time)
        {
            if (m_AudioEngine == null) return;
            // Finished sounds are only collected during the loop. Removing them here would shift
            // the list and skip the next item.
            for (int i = 0; i < mSounds.Count; i++)
            {
                mSounds[i].Update(time);
                if (mSounds[i].CanBeDisposed)
                {
                    mCuesRemovalHelper.Add(mSounds[i]);
                    mSounds[i].Dispose();
                }
            }
            // Each finished Sound moves back to the free pool, so PlaySound can reuse it without
            // allocating.
            for (int i = 0; i < mCuesRemovalHelper.Count; i++)
            {
                mSounds.Remove(mCuesRemovalHelper[i]);
                mFreeSounds.Add(mCuesRemovalHelper[i]);
            }
            mCuesRemovalHelper.Clear();
            UpdateGameSoundtrack(time);
            // Runs after the music check so that cues started this frame are processed by the
            // engine.
            m_AudioEngine.Update();
        }
        /// <summary>
        /// Returns null when the engine is missing, all 150 pooled Sounds are busy, the cue is not
        /// found, or playback throws.
        /// </summary>
        public static Cue PlaySound(string cueName)
        {
            if (m_AudioEngine == null) return null;
            if (mFreeSounds.Count <= 0) return null;
            Cue result = null;
            try
            {
                result = m_SoundBanks[2].GetCue(cueName);
                if (result != null)
                {
                    result.Play();
                    // Takes the last free Sound, so removing it does not shift the list. It is
                    // marked 2D before it is bound to the new cue.
                    Sound s = mFreeSounds[mFreeSounds.Count - 1];
                    mFreeSounds.RemoveAt(mFreeSounds.Count - 1);
                    s.Is3DSound = false;
                    s.Set(result);
                    mSounds.Add(s);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log(e.ToString());
            }

            return result;
        }
    }
}
