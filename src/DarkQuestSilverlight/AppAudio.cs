/*
 * Routes game audio to XactEngine: scene music is chosen by id and started from the per-frame
 * Update(), and sound effects are played by name when the player has them enabled.
 * PlayMusicTrack() stops the current music and records the wanted id in MusicTrackPlayId. The next
 * Update() sees that the engine reports music stopped and starts the recorded track, or, for the
 * random dungeon id, a weighted random dungeon track. MusicTrackPlayId is not replaced by the
 * picked track, so each later stop triggers a fresh pick. XactEngine.Update() is pumped at the end
 * of every Update() whatever the music setting.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Common;

namespace DarkQuestSilverlight
{
        /// <summary>
        /// Helper for playing the music/sound assets.
        /// </summary>
        public static class AppAudio
        {
                #region Constructor
                /// <summary>
                /// The static constructor runs once, before the first use of any AppAudio member,
                /// so XactEngine is initialized before Update() or any play call reaches it.
                /// </summary>
                static AppAudio()
                {
                        rand = new Random();

                        XactEngine.Initialize();
                }
                #endregion

                #region Methods
                // Called from the game class every update
                public static void Update(Microsoft.Xna.Framework.GameTime time)
                {
                        //Automatically play another track if we are looping one
                        if (AppData.Settings.IsEnabled(GameSettingsOptionId.MusicEnabled))
                        {
                                // Once the engine reports no music playing, the recorded id is
                                // started again; StopMusic() does not clear that id, so with music
                                // enabled the same selection resumes on the next Update().
                                if (XactEngine.IsMusicStopped())
                                {
                                        switch (MusicTrackPlayId)
                                        {
                                                case AmbientMusicId.Theme:
                                                        XactEngine.PlaySceneMusic(AmbientMusicId.Theme, true);
                                                        break;
                                                case AmbientMusicId.Town:
                                                        XactEngine.PlaySceneMusic(AmbientMusicId.Town, true);
                                                        break;
                                                case AmbientMusicId.RandomDungeonAmbient:
                                                        // Weighted pool: with all five entries added,
                                                        // DungeonAmbient1 and DungeonAmbient2 each have a
                                                        // 2-in-5 chance and DungeonAmbient3 a 1-in-5 chance.
                                                        List<AmbientMusicId> randomtest = new List<AmbientMusicId>();
                                                        randomtest.Add(AmbientMusicId.DungeonAmbient1);
                                                        randomtest.Add(AmbientMusicId.DungeonAmbient1);
                                                        randomtest.Add(AmbientMusicId.DungeonAmbient2);
                                                        randomtest.Add(AmbientMusicId.DungeonAmbient2);
                                                        if (MusicTrackPlayId != AmbientMusicId.DungeonAmbient3)
                                                                randomtest.Add(AmbientMusicId.DungeonAmbient3);
                                                        // Random.Next excludes its upper bound, so indices 0
                                                        // to Count - 1 can be picked; while
                                                        // MusicTimesPlayerd is still 0 the pick is
                                                        // overridden to DungeonAmbient1.
                                                        AmbientMusicId u = randomtest[AppHelpers.Random.Next(0, randomtest.Count)];
                                                        //The first time only
                                                        if (MusicTimesPlayerd == 0)
                                                                u = AmbientMusicId.DungeonAmbient1;
                                                        // Only this random path counts plays, so fixed
                                                        // tracks do not affect the first-play rule.
                                                        MusicTimesPlayerd++;
                                                        XactEngine.PlaySceneMusic(u, true);
                                                        break;
                                                // A specific dungeon track is restarted by itself
                                                // rather than joining the random rotation.
                                                case AmbientMusicId.DungeonAmbient1:
                                                case AmbientMusicId.DungeonAmbient2:
                                                case AmbientMusicId.DungeonAmbient3:
                                                        XactEngine.PlaySceneMusic(MusicTrackPlayId, true);
                                                        break;
                                        }	
                                }
                        }                     
                        // Runs even when music is disabled, so the audio engine is advanced on
                        // every call.
                        XactEngine.Update(time);
                }

                public static void StopMusic()
                {
                        XactEngine.StopMusic();
                }
                /// <summary>
                /// Asking for the track that is already playing does nothing; asking for it after
                /// it stopped, or for any other id, stops the music and leaves the start to the
                /// next Update(), which starts it only while music is enabled.
                /// </summary>
                public static void PlayMusicTrack(AmbientMusicId trackId)
                {
                        //Scene changes. AggresiveMusic
                        if (MusicTrackPlayId == trackId)                       
                                if (!XactEngine.IsMusicStopped())
                                        return;     

                        XactEngine.StopMusic();
                        MusicTrackPlayId = trackId;
                }
                public static void PlaySfx(SoundId id)
                {
                        // Do not play sound fx if its not enabled.
                        if (!AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled)) return;

                        // Translates the id to a cue name through AppAudioShared.GetNameForId and
                        // passes it straight to XactEngine; the setting check comes first, so no
                        // lookup happens while effects are off.
                        XactEngine.PlaySound(AppAudioShared.GetNameForId(id));
                }

              
                public static void PlaySfx(string name)
                {
                        // Do not play sound fx if its not enabled.
                        if (!AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled)) return;
                        // A null name is ignored rather than passed to the engine.
                        if (name == null) return;
                        XactEngine.PlaySound(name);
                }
                #endregion

                #region Fields
               
                static Random rand;

                static SoundEffect[] soundEffects = new SoundEffect[32];
                static List<SoundEffectInstanceIndex>[] soundEffectInstances = new List<SoundEffectInstanceIndex>[32];
                static List<SoundEffectInstanceIndex> UsedInstances = new List<SoundEffectInstanceIndex>(32);
                static List<SoundEffectInstanceIndex> RemovalHelper = new List<SoundEffectInstanceIndex>();

                static SoundEffect[] soundEffectsNamed = new SoundEffect[32];
                static Dictionary<string, int> soundEffectsDynamicNames = new Dictionary<string, int>();
                static List<SoundEffectInstanceIndexNamed>[] soundEffectInstancesNamed = new List<SoundEffectInstanceIndexNamed>[32];
                static List<SoundEffectInstanceIndexNamed> UsedInstancesNamed = new List<SoundEffectInstanceIndexNamed>(32);
                static List<SoundEffectInstanceIndexNamed> RemovalHelperNamed = new List<SoundEffectInstanceIndexNamed>();


                /// <summary>
                /// Holds the requested music id, which may be the RandomDungeonAmbient selector
                /// rather than a playable track; Update() switches on it to decide what to start.
                /// </summary>
                static AmbientMusicId MusicTrackPlayId;

                /// <summary>
                /// Counts random dungeon picks; a value of 0 forces the first pick to
                /// DungeonAmbient1.
                /// </summary>
                static int MusicTimesPlayerd = 0;


                static Microsoft.Xna.Framework.Media.Song[] MusicAudio = new Microsoft.Xna.Framework.Media.Song[7];
                #endregion

                

                class SoundEffectInstanceIndex
                {
                        public SoundId Id;
                        public SoundEffectInstance Instance;
                }

                class SoundEffectInstanceIndexNamed
                {
                        public string Id;
                        public SoundEffectInstance Instance;
                        public int Index;
                }
        }
}
