/*
 * Holds one display slot's binding: a media player control, a nonzero API handle plus channel that
 * identify the mapped source, and the DrawThread that renders it. IsMapped depends only on the
 * handle, and Reset unmaps the slot while keeping its player and thread.
 */
using AxWMPLib;
namespace Software_Spot_Monitor.Video
{
    
    public class DrawAreaInfo
    {
        AxWindowsMediaPlayer aviPlayer;
        int apiHandle;
        int channel;
        DrawThread drawThread;

        public DrawAreaInfo()
        {
        }

        public AxWindowsMediaPlayer AviPlayer
        {
            get
            {
                return this.aviPlayer;
            }
            set
            {
                this.aviPlayer = value;
            }
        }

        public int ApiHandle
        {
            get
            {
                return this.apiHandle;
            }
            set
            {
                this.apiHandle = value;
            }
        }

        public int Channel
        {
            get
            {
                return this.channel;
            }
            set
            {
                this.channel = value;
            }
        }

        public DrawThread DrawThread
        {
            get
            {
                return this.drawThread;
            }
            set
            {
                this.drawThread = value;
            }
        }

        /// <summary>
        /// A handle of zero means unmapped, so the slot counts as mapped whatever the channel
        /// holds.
        /// </summary>
        public bool IsMapped
        {
            get
            {
                return this.apiHandle != 0;
            }
        }

        /// <summary>
        /// Only the handle and channel are cleared, so AviPlayer and DrawThread survive for reuse.
        /// </summary>
        public void Reset()
        {
            this.apiHandle = 0;
            this.channel = 0;
        }

        /// <summary>
        /// Both values must match: handle 5 with channel 2 against stored 5 and 3 gives false.
        /// </summary>
        public bool IsMappedArea(int apiHandle, int channel)
        {
            return (this.ApiHandle == apiHandle) && (this.Channel == channel);
        }
    }
}
