/*
 * Sends the same byte array again and again through a communication module at a fixed period. A
 * task started in the constructor polls a stopwatch and sends only while IsStarted is true.
 * Replacing DataToSend takes the same lock as the send, so a new array is never swapped in halfway
 * through a send. Dispose only ends the loop and leaves the communication module to its owner.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary.CommunicationStatistics
{
    public class ContinousSender : IDisposable, INotifyPropertyChanged
    {

        byte[] dataToSend;

        /// <summary>
        /// Cleared only by Dispose; once false the task ends and cannot be restarted.
        /// </summary>
        private bool running = true;
        private bool isStarted = false;
        private Task task;
        private Stopwatch stopwatch;
        private ICommunication communicationModule;
        private int timeInterval;
        private object synchObject = new object();

        public int TimeInterval
        {
            get
            {
                return timeInterval;
            }
            set 
            {
                timeInterval = value;
                OnPropertyChanged("TimeInterval");
            }
        }

        public byte[] DataToSend
        {
            get
            {
                return dataToSend;
            }
            set
            {
                lock (synchObject)
                {
                    dataToSend = value;
                }
            }
        }
        public bool IsStarted
        {
            get { return isStarted; }
            set 
            { 
                isStarted = value;
                OnPropertyChanged("IsStarted");
            }
        }
        /// <summary>
        /// Simple constructor. Sends an empty package each second by default.
        /// </summary>
        /// <param name="communicationModule"></param>
        /// <param name="timeInterval"></param>
        public ContinousSender(ICommunication communicationModule,int timeInterval = 1000)
        {
            this.timeInterval = timeInterval;

            // An empty array is sent by default, so starting before setting DataToSend sends
            // zero-length packages.
            dataToSend = new byte[0];

            this.communicationModule = communicationModule;


            stopwatch = new Stopwatch();

            // The loop starts here and idles until IsStarted is set, so creating the sender alone
            // sends nothing.
            task = new Task(Run);
            task.Start();
        }

        private void Run()
        {
            stopwatch.Start();
            while (running)
            {
                // Both flags are checked, so Dispose also ends an active sending loop.
                while (isStarted && running)
                {
                    if (stopwatch.ElapsedMilliseconds >= TimeInterval)
                    {
                        // The stopwatch is restarted before sending, so the period runs from one
                        // send's start to the next and is not stretched by the time Send takes.
                        stopwatch.Restart();
                        lock (synchObject)
                        {
                            // A null array is skipped rather than sent, which lets a caller pause
                            // sending by setting DataToSend to null.
                            if(DataToSend!=null)
                                communicationModule.Send(DataToSend, (uint)DataToSend.Length);
                        }
                    }
                    else
                        Thread.Sleep(1);
                }
                // A short sleep keeps the idle outer loop from spinning a core while sending is
                // stopped.
                Thread.Sleep(1);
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

        #region IDisposable

        public void Dispose()
        {
            running = false;
        }
        #endregion

    }
}
