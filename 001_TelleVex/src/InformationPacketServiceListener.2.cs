/*
 * Exchanges information packets through a local agent over a named pipe instead of a socket.
 * StartListen connects and starts a chain of asynchronous reads. Each completion splits the
 * buffered bytes into messages with 16-byte headers: forwarded packets go to
 * informationPacketReceiveEvent, acknowledgements release a semaphore, and address notices raise
 * ListenerAddressChangeReportEvent. The next read is then queued. Sending needs a sender token:
 * RequestSenderToken writes a request and blocks until the read chain handles the acknowledgement,
 * so the listener must already be listening and the request must not be made on the thread running
 * the receive callback.
 */
namespace TelleVex
{
    using System;
    using System.IO.Pipes;
    using System.Threading;
    using System.IO;

    public  class InformationPacketServiceListener : InformationPacketListener
    {
        /// <summary>
        /// StartListen connects to the pipe with this name on the local machine (server ".").
        /// </summary>
        protected static string PIPE_NAME = "garlatix.mvds.finder.agent.infopacket";

        protected NamedPipeClientStream pipeClient;
        private Semaphore tokenOperationCallbackSemaphore;
        /// <summary>
        /// Fixed capacity: a message has to fit here whole, so it can carry at most 2544 data bytes
        /// after its 16-byte header.
        /// </summary>
        private const int recvBufferLen = 2560;
        protected byte[] recvBuffer;
        // Bytes at the start of recvBuffer that belong to a message not yet handled.
        protected int recvLength;
        public InformationPacketServiceListener()
        {
            // This listener's own semaphore with a maximum count of 1, which only its own
            // acknowledgements release.
            this.tokenOperationCallbackSemaphore = new Semaphore(0, 1);
            this.haveSenderToken = false;
            this.recvBuffer = new byte[recvBufferLen];
        }
        /// <summary>
        /// Only sets the stop flag. The pipe itself closes when the next read completes.
        /// </summary>
        ~InformationPacketServiceListener()
        {
            this.StopListen();
        }

        public override event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;

        public override InformationPacketListenerResult StartListen()
        {
            // Uses a 100 ms connection timeout.
            return StartListen(100);
        }
        public InformationPacketListenerResult StartListen(int timeout)
        {
            if (this.ListeningFlag)
            {
                return InformationPacketListenerResult.OK;
            }

            this.pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // A timeout throws TimeoutException, which falls into the general catch and is
                // reported as a connection failure; an IOException is reported as the agent being
                // busy.
                this.pipeClient.Connect(timeout);
            }
            catch (IOException e)
            {
                Type eType = e.GetType();
                return InformationPacketListenerResult.FinderAgentBusy;
            }
            catch (Exception e)
            {
                Type eType = e.GetType();
                return InformationPacketListenerResult.FinderAgentConnectionFailed;
            }
            this.ListeningFlag = true;
            // Starts empty, so bytes left over from an earlier session are not read as the start
            // of a message.
            this.recvLength = 0;
            
            try
            {
                this.BeginReceive();
                return InformationPacketListenerResult.OK;
            }
            catch
            {
                this.pipeClient.Close();
                this.ListeningFlag = false;
                return InformationPacketListenerResult.FinderAgentConnectionFailed;
            }
        }

        /// <summary>
        /// Only requests the stop. ReceivePacket closes the pipe and clears ListeningFlag after its
        /// next read completes, so the pipe stays open until data or an error arrives.
        /// </summary>
        public override bool StopListen()
        {
            if (this.ListeningFlag)
            {
                this.StopFlag = true;
            }
            return true;
        }
        
        /// <summary>
        /// Reads into the space after any partial message, so the bytes of an unfinished message
        /// stay in place and the new bytes follow them.
        /// </summary>
        private bool BeginReceive()
        {
            this.pipeClient.BeginRead(this.recvBuffer, this.recvLength, recvBufferLen - this.recvLength, new AsyncCallback(ReceiveCallbackHandler), this);
            return true;
        }

        /// <summary>
        /// Copies the delegate first, so a handler removed on another thread between the check and
        /// the call cannot leave null to invoke. Handlers run on the thread that completes the
        /// read, not on the caller of StartListen.
        /// </summary>
        protected override void OnReceiveInformationPacket(InformationPacketEventArgs e)
        {
            // invokers
            EventHandler<InformationPacketEventArgs> handler = this.informationPacketReceiveEvent;
	        if (handler != null) 
	        {
		        handler(this, e);
	        }
        }

        public void ReceivePacket(IAsyncResult intrAR)
        {
            int recvBytes = 0;
            try
            {
                recvBytes = this.pipeClient.EndRead(intrAR);
            }
            catch(IOException e)
            {
                recvBytes = -1;
                Type eType = e.GetType();
            }

            // EndRead returns 0 once the agent has closed its end. That case and an IOException,
            // marked as -1, both end the read chain for good, and StartListen must then be called
            // again.
            if (recvBytes <= 0)
            {
                // error occurred. end loop.
                OnListenerError();
                this.pipeClient.Close();
                this.ListeningFlag = false;
                return;
            }
            // Each message is 16 bytes of header and its data. A read may hold several messages,
            // or part of one, which waits in the buffer for the next read.
            this.recvLength += recvBytes;
            int messageLength;
            // Header bytes 14 and 15 hold the data length, little-endian, so the header must be
            // complete before it is read. Example: with 40 bytes buffered and a length of 8, a
            // 24-byte message is handled and 16 bytes remain. If the next header says 0, that
            // message is handled too; if it says 4, the 20-byte message waits for more data.
            while ((this.recvLength >= 16) && (this.recvLength >= (messageLength = 16 + BinaryDataset.Byte2Word(this.recvBuffer, 14)))){
                // Parsed from index 0, which always holds the oldest unhandled message.
                InformationPacketServiceMessage isMsg = new InformationPacketServiceMessage(this.recvBuffer);
                if(isMsg.IsValidData())
                {
                    switch (isMsg.Type)
                    {
                        case InformationPacketServiceMessageType.ForwardPacket:
                            InformationPacket ip = new InformationPacket();
                            // The sender's address comes from the agent's message header, not from
                            // a socket.
                            ip.IpAddress = isMsg.SourceEndpoint.Address;
                            if (ip.Parse(isMsg.DataBlock) == true)
                            {
                                InformationPacketEventArgs args = new InformationPacketEventArgs(ip, isMsg.SourceEndpoint);
                                this.OnReceiveInformationPacket(args);
                            }
                            break;
                        case InformationPacketServiceMessageType.Ack:
                            switch (isMsg.Command)
                            {
                                // Each acknowledgement updates haveSenderToken before the release,
                                // so the thread waiting in RequestSenderToken or
                                // ReleaseSenderToken reads the new state.
                                case InformationPacketServiceCommand.SenderRequest:
                                    this.haveSenderToken = true;
                                    this.tokenOperationCallbackSemaphore.Release();
                                    break;
                                case InformationPacketServiceCommand.SenderRelease:
                                    this.haveSenderToken = false;
                                    this.tokenOperationCallbackSemaphore.Release();
                                    break;
                            }
                            break;
                        case InformationPacketServiceMessageType.Notify:
                            if (isMsg.Command == InformationPacketServiceCommand.NotifyAddressChange)
                            {
                                this.OnListenerAddressChangeReport();
                            }
                            break;
                    }
                }
                // Removes the message, valid or not, and shifts the rest down to index 0. Without
                // this the loop would meet the same message forever.
                this.recvLength -= messageLength;
                Array.Copy(this.recvBuffer, messageLength, this.recvBuffer, 0, this.recvLength);
            }

            // A stop takes effect only here, after every complete message in the buffer has been
            // handled.
            if (this.StopFlag)
            {
                this.pipeClient.Close();
                this.ListeningFlag = false;
            }
            else
            {
                try
                {
                    this.BeginReceive();
                }
                catch
                {
                    OnListenerError();
                }
            }
        }

        /// <summary>
        /// Static, with the listener passed back as the async state that BeginReceive supplied.
        /// </summary>
        public static void ReceiveCallbackHandler(IAsyncResult callbackAr)
        {
            InformationPacketServiceListener myc = (InformationPacketServiceListener)callbackAr.AsyncState;
            myc.ReceivePacket(callbackAr);
        }
 
        /// <summary>
        /// Returns at once if the token is already held. Otherwise it blocks with no timeout until
        /// the receive chain handles the SenderRequest acknowledgement, so that chain must be
        /// running.
        /// </summary>
        public override bool RequestSenderToken()
        {
            if (haveSenderToken) return true;
            
            try
            {
                InformationPacketServiceMessage requestMsg =
                    new InformationPacketServiceMessage(InformationPacketServiceMessageType.Command, InformationPacketServiceCommand.SenderRequest);
                byte[] ba = requestMsg.GetMessageBytes();
                this.pipeClient.Write(ba, 0, ba.Length);
            }
            catch(Exception e)
            {
                Type eType = e.GetType();
                return false;
            }
            
            this.tokenOperationCallbackSemaphore.WaitOne();
            return this.haveSenderToken;
        }

        /// <summary>
        /// Reports true without sending anything when no token is held; otherwise it waits, like
        /// RequestSenderToken, for the SenderRelease acknowledgement.
        /// </summary>
        public override bool ReleaseSenderToken()
        {
            if (haveSenderToken == false) return true;
            try
            {
                InformationPacketServiceMessage requestMsg =
                    new InformationPacketServiceMessage(InformationPacketServiceMessageType.Command, InformationPacketServiceCommand.SenderRelease);
                byte[] ba = requestMsg.GetMessageBytes();
                this.pipeClient.Write(ba, 0, ba.Length);
            }
            catch(Exception e)
            {
                Type eType = e.GetType();                
                return false;
            }
            this.tokenOperationCallbackSemaphore.WaitOne();
            return true;
        }

        /// <summary>
        /// Writes nothing and returns false without the token from RequestSenderToken. The
        /// destination travels in the message's SourceEndpoint field and the packet bytes in its
        /// data block.
        /// </summary>
        public override bool SendPacket(InformationPacket info, System.Net.IPEndPoint destination)
        {
            if (! this.haveSenderToken) return false;
            InformationPacketServiceMessage transmitMsg =
                new InformationPacketServiceMessage(InformationPacketServiceMessageType.Command, InformationPacketServiceCommand.SendData);
            byte[] data = info.BuildInformationPacket();
            if (data == null) return false;

            transmitMsg.DataBlock = data;
            transmitMsg.DataBlockLength = (ushort)data.Length;
            transmitMsg.SourceEndpoint = destination;

            
            byte[] sendData = transmitMsg.GetMessageBytes();
         try
         {
                this.pipeClient.Write(sendData, 0, sendData.Length);
         }
        catch(Exception e)
         {
            Type eType = e.GetType();
            return false;
         }
            
            return true;
        }

        // ListenerAddressChangeReportEvent
        public override event EventHandler<EventArgs> ListenerAddressChangeReportEvent;

        // ListenerErrorEvent
        public override event EventHandler<EventArgs> ListenerErrorEvent;
        // Address Change Report
        protected override void OnListenerAddressChangeReport()
        {
            // invokers
            if (ListenerAddressChangeReportEvent != null)
            {
                ListenerAddressChangeReportEvent(this, new EventArgs());
            }
        }

        protected override void OnListenerError()
        {
            // invokers
            if (ListenerErrorEvent != null)
            {
                ListenerErrorEvent(this, new EventArgs());
            }
        }
    }
}
