/*
 * Base for counters that keep a running total and a per-second rate. Subclasses add to
 * CountedNumber and sumPerTimeInterval as items arrive. A timer then turns the growth of that sum
 * since its last tick into a rate and raises change notifications for both numbers.
 */
using System;
using System.ComponentModel;
using System.Timers;

namespace OblaLia.CommunicationClassLibrary.CommunicationStatistics
{
    public abstract class Counter : INotifyPropertyChanged, IClearable
    {
        private Timer timer;
        private int timeInterval;

        /// <summary>
        /// Grows for the life of the counter; each tick only reads the difference from
        /// previousSumPerTimeInterval, so it is never reset.
        /// </summary>
        protected ulong sumPerTimeInterval =0;
        protected ulong previousSumPerTimeInterval=0;

        /// <summary>
        /// Tworzy licznik i uruchamia zegar zliczania.
        /// </summary>
        /// <param name="timeInterval">Okres zliczania w milisekundach.</param>
        public Counter(int timeInterval=1000)
        {
            timer = new Timer();
            timer.Elapsed += OnTimeTick;
            timer.Interval = timeInterval;
            this.timeInterval = timeInterval;
            // The timer starts in the constructor, so ticks and PropertyChanged events begin at
            // once and are raised on timer threads, not on the thread that adds items.
            timer.Start();
        }

        /// <summary>
        /// Only the visible numbers are zeroed; the two sums are left alone, so the next tick still
        /// computes its rate from their difference.
        /// </summary>
        public void Clear()
        {
            CountedNumber = 0;
            CountedNumberPerTimeInterval = 0;
        }

        private void OnTimeTick(object sender, EventArgs e)
        {
            ulong tmp = sumPerTimeInterval;

            // The growth over one interval is scaled to a per-second rate: with a 500 ms interval
            // and 30 new items, the rate is 30 * (1000.0 / 500) = 60.
            CountedNumberPerTimeInterval = (int)((tmp - previousSumPerTimeInterval) * (1000.0 / timeInterval));

            previousSumPerTimeInterval = tmp;

            OnPropertyChanged("CountedNumberPerTimeInterval");
            OnPropertyChanged("CountedNumber");
        }

        /// <summary>
        /// Ilość zliczonych elementów od czasu rozpoczęcia zliczania.
        /// </summary>
        public int CountedNumber { get; protected set; }
        public int CountedNumberPerTimeInterval { get; protected set; }

        public int TimeInterval
        {
            get
            {
                return timeInterval;
            }
            set
            {
                timeInterval = value;
                // The timer is stopped and started again so the new period takes effect at once;
                // the rate formula reads the same field, so scaling follows the new period.
                timer.Stop();
                timer.Interval = timeInterval;
                timer.Start();
                OnPropertyChanged("TimeInterval");
            }
        }

        #region INotifyProperty

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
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
