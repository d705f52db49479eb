/*
 * A FrameParser that also measures frames per second. Each parsed chunk adds its frame count to a
 * running sum on the parser thread. A timer turns the growth of that sum per interval into a
 * per-second rate, stores it in FPS and raises PropertyChanged for it. The rate updates on timer
 * threads, separate from frame delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.ComponentModel;

namespace OblaLia.CommunicationClassLibrary
{
    public class FrameParserWithFPS<T> : FrameParser<T>, INotifyPropertyChanged
    {
        private Timer timer;
        private int timeInterval;

        protected int framesPerSecond = 0;

        /// <summary>
        /// The sum is written only by the parser thread and read by the timer; it is never reset,
        /// and each tick uses only the difference from the previous one.
        /// </summary>
        protected ulong sumPerTimeInterval =0;
        protected ulong previousSumPerTimeInterval=0;

        public int FPS { get { return framesPerSecond; } }

        public int TimeInterval
        {
            get
            {
                return timeInterval;
            }
            set
            {
                timeInterval = value;
                // The timer is restarted so the new period applies at once; the rate formula
                // scales by the same field.
                timer.Stop();
                timer.Interval = timeInterval;
                timer.Start();
                OnPropertyChanged("TimeInterval");
            }
        }

        /// <summary>
        /// Parser from bytes to FrameObjects that counts frames per second.
        /// </summary>
        /// <param name="frameFactory">Factory with flow controling functions.</param>
        /// <param name="timeInterval">Period of FPS frames ex. 1000ms = 1s.</param>
        public FrameParserWithFPS(IFrameParsingFactory<T> frameFactory, int timeInterval = 1000)
            : base(frameFactory)
        {
            timer = new Timer();
            timer.Elapsed += OnTimeTick;
            timer.Interval = timeInterval;
            this.timeInterval = timeInterval;
            // The timer starts before any bytes arrive, so FPS reads 0 until frames are parsed.
            timer.Start();
        }

        protected override void DirectlyParse(byte[] data, List<T> frameList)
        {
            int parsedFramesNumber;
            frameList.AddRange(frameParserHelper.GetBytes(data, out parsedFramesNumber));
            // The helper's count is used, which equals the number of frames just added to the
            // list.
            sumPerTimeInterval += (ulong)parsedFramesNumber;
        }

        private void OnTimeTick(object sender, EventArgs e)
        {
            ulong tmp = sumPerTimeInterval;

            // Frames in the last interval are scaled to a per-second rate: 25 frames in a 500 ms
            // interval gives 25 * (1000.0 / 500) = 50 FPS.
            framesPerSecond = (int)((tmp -previousSumPerTimeInterval) * (1000.0/timeInterval));

            previousSumPerTimeInterval = tmp;

            OnPropertyChanged("FPS");
        }

        #region INotifyProperty

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
