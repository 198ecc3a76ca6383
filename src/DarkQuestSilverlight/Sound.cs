/*
 * Wraps an XNA audio Cue in a small fade state machine. FadeinPlay starts the cue silent, and each
 * Update call raises the volume by the elapsed seconds up to 1. FadeoutStop makes Update lower the
 * volume to 0 and then stop the cue at once. The volume reaches the cue through its "Volume"
 * variable. Set attaches a cue, the status properties treat a missing cue as stopped and disposed,
 * and Dispose stops, releases and detaches it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Windows.Controls;



namespace DarkQuestSilverlight
{
    public class Sound 
    {
        /// <summary>
        /// Null means no cue is attached. Every status property checks for null before it reads the
        /// cue.
        /// </summary>
        private Cue m_Cue = null;
        /// <summary>
        /// Update changes the volume only in FadeoutStop or FadinginStart. Any other value makes
        /// Update do nothing.
        /// </summary>
        private SoundState m_State;


        /// <summary>
        /// Created once for each Sound. The getter exposes this same instance, so its position can
        /// be set before Apply3D passes it to the cue.
        /// </summary>
        private AudioEmitter m_Emitter;
        public AudioEmitter Emitter
        {
            get { return m_Emitter; }
        }

        private bool mIs3DSound = false;
        public bool Is3DSound
        {
            get { return mIs3DSound; }
            set { mIs3DSound = value; }
        }



        /// <summary>
        /// Fade level from 0 to 1. Set resets it to 1 but does not send that value to the cue.
        /// </summary>
        float m_Volume = 1;
        public Sound()
        {
            m_Emitter = new AudioEmitter();
            m_Volume = 1f;
        }

        public bool IsDisposed
        {
            get
            {
                if (m_Cue == null)
                {
                    return true;
                }
                else if (m_Cue.IsDisposed)
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsStopped
        {
            get
            {
                if (m_Cue == null)
                {
                    return true;
                }

                if (m_Cue.IsStopped)
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsPlaying
        {
            get
            {
                if (m_Cue == null)
                {
                    return false;
                }

                if (m_Cue.IsPlaying)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Also true once the cue has stopped, so a finished sound reports that it can be released.
        /// </summary>
        public bool CanBeDisposed
        {
            get
            {
                if (m_Cue == null)
                {
                    return true;
                }
                else if (m_Cue.IsDisposed)
                {
                    return true;
                }
                else if (m_Cue.IsStopped)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Replaces the reference only. An earlier cue is neither stopped nor disposed here, and
        /// m_State keeps its value.
        /// </summary>
        public void Set(Cue cue)
        {
            
            m_Cue = cue;
            m_Volume = 1f;


        }

        /// <summary>
        /// Clears the fade state first, so a fade that is still running no longer changes the
        /// volume.
        /// </summary>
        public void Stop()
        {
            this.m_State = SoundState.Unknown;
            if (m_Cue != null)
            {
                if (!m_Cue.IsDisposed)
                {
                    m_Cue.Stop(AudioStopOptions.Immediate);
                }
            }
        }

        /// <summary>
        /// Only sets the flag. The volume then drops across later Update calls, which takes one
        /// second from full volume, and the cue stops when it reaches 0.
        /// </summary>
        public void FadeoutStop()
        {
            this.m_State = SoundState.FadeoutStop;
        }

        /// <summary>
        /// Requires a cue attached by Set. The volume is set to 0 before Play so that the cue
        /// starts silent.
        /// </summary>
        public void FadeinPlay()
        {
            this.m_State = SoundState.FadinginStart;
            this.m_Volume = 0;
            this.SetVolume(m_Volume);
            this.m_Cue.Play();
        }

        /// <summary>
        /// Requires a cue attached by Set. Does nothing once that cue has been disposed.
        /// </summary>
        public void Apply3D(AudioListener listener)
        {
            if (!m_Cue.IsDisposed)
            {
                m_Cue.Apply3D(listener, m_Emitter);
            }
        }


        /// <summary>
        /// Both fades are linear at one volume unit per second of game time. At about 0.0167 s per
        /// frame, a fade-in from 0 to 1 takes about 60 calls.
        /// </summary>
        public void Update(GameTime time)
        {
            switch (m_State)
            {
                case SoundState.FadeoutStop:
                    {
                        m_Volume -= (float)time.ElapsedGameTime.TotalSeconds;
                        if (m_Volume <= 0)
                        {
                            m_Volume = 0;
                            // Stops the cue at zero volume, then sets Unknown so that later Update
                            // calls leave the cue alone. The clamped 0 is still sent below.
                            m_Cue.Stop(AudioStopOptions.Immediate);
                            m_State = SoundState.Unknown;

                        }
                        this.SetVolume(m_Volume);
                    }
                    break;

                case SoundState.FadinginStart:
                    {
                        m_Volume += (float)time.ElapsedGameTime.TotalSeconds;
                        if (m_Volume >= 1)
                        {
                            m_Volume = 1;
                            // Playing falls through to the default case, so the volume stays at 1
                            // from here on.
                            m_State = SoundState.Playing;
                        }

                        this.SetVolume(m_Volume);
                    }
                    break;
                default:
                    break;
            }
        }

        public void SetVolume(float value)
        {
            if (this.m_Cue != null)
            {
                if (!m_Cue.IsDisposed)
                {
                    // Sent by variable name. Nothing is sent when no cue, or only a disposed cue,
                    // is attached.
                    this.m_Cue.SetVariable("Volume", value);
                }
            }
        }

        /// <summary>
        /// Stops a live cue before disposing it. Clearing m_Cue afterwards makes IsDisposed true
        /// and turns a second Dispose call into a no-op.
        /// </summary>
        public void Dispose()
        {
            if (m_Cue != null)
            {
                if (!m_Cue.IsDisposed)
                {
                    if (!m_Cue.IsStopped)
                    {
                        m_Cue.Stop(AudioStopOptions.Immediate);
                    }
                }

                m_Cue.Dispose();
                this.m_Cue = null; 
            }
        }
    }


}
