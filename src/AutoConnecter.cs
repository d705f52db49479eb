/*
 * Keeps a communication connected by retrying EstablishCommunication on a background task. The
 * task starts in the constructor but only acts after Start. It then calls
 * TryEstablishCommunication once per interval until Stop. Dispose ends the loop and closes the
 * communication.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace OblaLia.CommunicationClassLibrary
{
    public class AutoConnecter : IDisposable
    {
        private int timeInterval;
        protected ICommunication communication;
        private Task task;
        private bool isRunning = true;
        private bool isStarted = false;

        /// <summary>
        /// Passed unchanged as the arguments of EstablishCommunication; only subclasses can read it
        /// back.
        /// </summary>
        public object[] CommunicationSettings { protected get; set; }

        public AutoConnecter(ICommunication communication, int timeInterval, params object[] communicationSettings)
        {
            this.communication = communication;
            this.CommunicationSettings = communicationSettings;
            this.timeInterval = timeInterval;

            task = new Task(Run);
            task.Start();
        }

        /// <summary>
        /// Turns on autoconnect feature.
        /// </summary>
        public void Start()
        {
            isStarted = true;
        }

        /// <summary>
        /// Turns off autoconnect feature.
        /// </summary>
        public void Stop()
        {
            isStarted = false;
        }

        public void Run()
        {
            while (isRunning)
            {
                // While started, each attempt is followed by a sleep of the full interval, so a
                // failed connect is retried once per interval.
                while (isRunning && isStarted)
                {
                    TryEstablishCommunication();
                    Thread.Sleep(timeInterval);
                }
                // While stopped, the loop only checks every 10 ms whether Start was called.
                Thread.Sleep(10);
            }
        }

        protected virtual void TryEstablishCommunication()
        {
            // An attempt is made only when disconnected, so a live connection is never reopened.
            if (!communication.IsConnected)
            {
                communication.EstablishCommunication(CommunicationSettings);
            }
        }

        public void Dispose()
        {
            isRunning = false;
            // The communication is ended as well, so disposing the connecter closes the connection
            // it was keeping up.
            communication.EndCommunication();
        }


    }
}
