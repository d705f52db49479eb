/*
 * Abstract base for a byte transport, where subclasses open, close and send while the base reports
 * traffic. Each direction has its own BytesDeliverer, and subclasses call OnReceivingBytes or
 * OnSendingBytes, which raise that deliverer's BytesTransfered event. Consumers such as counters
 * or frame parsers subscribe through the IBytesDeliverable properties. Disposing always ends the
 * communication.
 */
using System;
using System.ComponentModel;

namespace OblaLia.CommunicationClassLibrary
{
    /// <summary>
    /// Basis for communcations. Defines methods starting data flow, pausing it, ending it and events raised after transfering bytes.
    /// </summary>
    public abstract class BasicCommunication : ICommunication, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// One deliverer per direction keeps received and sent traffic on separate events.
        /// </summary>
        BytesDeliverer bytesReceivedDeliverer;
        BytesDeliverer bytesSentDeliverer;

        public BasicCommunication()
        {
            bytesReceivedDeliverer = new BytesDeliverer();
            bytesSentDeliverer = new BytesDeliverer();
        }


        /// <summary>
        /// Exposed as the interface, so outside code can subscribe but cannot raise; the raising
        /// methods on BytesDeliverer are internal.
        /// </summary>
        public IBytesDeliverable BytesSentDeliverer
        {
            get
            {
                return bytesSentDeliverer;
            }
        }

        public IBytesDeliverable BytesReceivedDeliverer
        {
            get
            {
                return bytesReceivedDeliverer;
            }
        }

        /// <summary>
        /// Subclasses define what the arguments mean; CDCUSBAutoConnecter passes the found port
        /// name first, followed by its own settings.
        /// </summary>
        public abstract bool EstablishCommunication(params object[] arguments);
        public abstract bool EndCommunication();
        public abstract bool Send(byte[] data, uint bytesToWrite);
        #region IConnected
        /// <summary>
        /// Returns true if communication is being processed.
        /// </summary>
        public abstract bool IsConnected { get; protected set; }
        /// <summary>
        /// Raised before disconnecting.
        /// </summary>
        public event EventHandler PreviewDisconnected;
        /// <summary>
        /// Subclasses call this just before they disconnect, so listeners can act while the
        /// connection is still open.
        /// </summary>
        protected void FirePreviewDicconnected()
        {
            // The delegate is copied first so an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            var tmp = PreviewDisconnected;
            if (tmp != null) tmp(this, EventArgs.Empty);
        }
        #endregion

        #region BytesManisulations
        /// <summary>
        /// Executes bytes transfering event for received bytes.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnReceivingBytes(BytesTransferEventArgs e)
        {
            // The given args are passed on as they are, so all subscribers share one object and
            // its one data array.
            bytesReceivedDeliverer.OnTransferingBytes(e);
        }
        /// <summary>
        /// Executes bytes transfering event for sent bytes.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnSendingBytes(BytesTransferEventArgs e)
        {
            bytesSentDeliverer.OnTransferingBytes(e);
        }
        /// <summary>
        /// Executes bytes transfering event for received bytes.
        /// </summary>
        /// <param name="data"></param>
        protected virtual void OnReceivingBytes(byte[] data)
        {
            // The deliverer copies the whole array into new args, so the caller may reuse its
            // buffer after this returns.
            bytesReceivedDeliverer.OnTransferingBytes(data);
        }
        /// <summary>
        /// Executes bytes transfering event for sent bytes.
        /// </summary>
        /// <param name="data"></param>
        protected virtual void OnSendingBytes(byte[] data)
        {
            bytesSentDeliverer.OnTransferingBytes(data);
        }
        /// <summary>
        /// Executes bytes transfering event for received bytes.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        protected virtual void OnReceivingBytes(byte[] data, uint length)
        {
            // Only the first length bytes are copied, which suits a read buffer that is larger
            // than the data read; a length longer than the array gives an empty payload.
            bytesReceivedDeliverer.OnTransferingBytes(data, length);
        }
        /// <summary>
        /// Executes bytes transfering event for sent bytes.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="length"></param>
        protected virtual void OnSendingBytes(byte[] data, uint length)
        {
            bytesSentDeliverer.OnTransferingBytes(data, length);
        }
        #endregion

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

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// EndCommunication runs whether disposing is true or false, so subclasses that override
        /// this must call the base to close the connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            EndCommunication();
        }
        #endregion
    }
}
