/*
 * Connects as a client to a local named pipe and turns the byte stream read from it into messages,
 * each a 16-byte header followed by data whose length the header gives at offset 14. Reads are
 * asynchronous: each completed read goes to ReceivePacket, which takes every whole message out of
 * the shared receive buffer, raises an event for each forwarded packet or address-change notice,
 * and then starts the next read. Sending needs a sender token. RequestSenderToken and
 * ReleaseSenderToken write a command and then block on a semaphore until the receive loop sees the
 * matching Ack. StartListen must succeed before any of these calls can use the pipe.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.IO.Pipes;

using TelleVex;

namespace TelleVex
{

    /// <summary>
    ///  System-wide InformationPacket Listener which can both receive and send
    /// </summary>
    public class InformationPacketServiceListener : InformationPacketListener
    {
        /// <summary>
        /// Capacity of recvBuffer. Each read may fill only what is left after bytes still waiting
        /// from an earlier read.
        /// </summary>
        private const int recvBufferLen = 2560;

        /// <summary>
        /// Name of the pipe opened on the local machine ("."), shared by every instance.
        /// </summary>
        protected static string PIPE_NAME = "garlatix.mvds.finder.agent.infopacket";
        protected NamedPipeClientStream pipeClient;
        protected byte[] recvBuffer;
        // Bytes at the start of recvBuffer that belong to a message not yet handled.
        protected int recvLength;
        
        private Semaphore tokenOperationCallbackSemaphore;

        public InformationPacketServiceListener() : base()
        {
            // This listener's own semaphore, initially 0 with a maximum of 1. Token requests block
            // on it until the receive loop sees the matching Ack and releases it.
            this.tokenOperationCallbackSemaphore = new Semaphore(0, 1);
            this.haveSenderToken= false;
            this.recvBuffer= new byte[recvBufferLen];
        }

        /// <summary>
        /// StopListen only sets a flag, so the pipe closes when the pending read next completes,
        /// not during finalization.
        /// </summary>
        ~InformationPacketServiceListener()
        {
            StopListen();
        }

        public override event EventHandler<InformationPacketEventArgs> informationPacketReceiveEvent;

        /// <summary>
        /// Connects with a 100 ms timeout.
        /// </summary>
        public override InformationPacketListenerResult StartListen()
        {
            return StartListen(100);
        }

        /// <summary>
        /// Calling it while already listening returns OK and opens no second pipe.
        /// </summary>
        public InformationPacketListenerResult StartListen(int timeout)
        {
            if(this.ListeningFlag)
                return InformationPacketListenerResult.OK;

            pipeClient= new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // The timeout is in milliseconds. An IOException is reported as FinderAgentBusy;
                // any other failure is reported as FinderAgentConnectionFailed.
                pipeClient.Connect(timeout);
            }
            catch(System.IO.IOException ie)
            {
                ie.GetType();
                
                return InformationPacketListenerResult.FinderAgentBusy;
            }
            catch(Exception e)
            {
                e.GetType();
                return InformationPacketListenerResult.FinderAgentConnectionFailed;
            }

            this.ListeningFlag= true;
            // Starts each session with an empty buffer, so no bytes from an earlier connection are
            // read as a header.
            this.recvLength= 0;
            try
            {
                BeginReceive();
                return InformationPacketListenerResult.OK;
            }catch{
                this.pipeClient.Close();
                this.ListeningFlag= false;
                return InformationPacketListenerResult.FinderAgentConnectionFailed;
            }
        }

        /// <summary>
        /// Never closes anything itself. ReceivePacket sees StopFlag after the next read completes,
        /// then closes the pipe and clears ListeningFlag. It returns true in every case.
        /// </summary>
        public override bool StopListen()
        {
            if(this.ListeningFlag)
            {
                this.StopFlag= true;
            }

            return true;
        }

        /// <summary>
        /// Reads into the buffer after the recvLength bytes already held, so a partial message
        /// stays at the front. With recvLength 40, up to 2520 bytes land at offset 40.
        /// </summary>
        private bool BeginReceive()
        {
            this.pipeClient.BeginRead(this.recvBuffer, this.recvLength, InformationPacketServiceListener.recvBufferLen - this.recvLength, 
                InformationPacketServiceListener.ReceiveCallbackHandler, this);
            return true;
        }

        protected override void OnReceiveInformationPacket(InformationPacketEventArgs e)
        {
            if (this.informationPacketReceiveEvent != null) {
                this.informationPacketReceiveEvent(this, e);
			}
        }

        /// <summary>
        /// Runs on the thread that completes the read, so every event handler it raises runs there
        /// too. The next read starts only after those handlers return.
        /// </summary>
        public void ReceivePacket(IAsyncResult intrAR) {
            int ReadBytes= 0;

            try {
                // EndRead returns 0 when the server side has closed the pipe. An IOException is
                // mapped to -1, so both cases take the error path below.
                ReadBytes= this.pipeClient.EndRead(intrAR);
            } catch (IOException e) {
                ReadBytes= -1;
                e.GetType();
            }

            // exceptional case : just invoke listener's error event handler and stop receiving process
            if(ReadBytes<=0) {
                OnListenerError();
                this.pipeClient.Close();
                ListeningFlag= false;
                return;
            }

            // valid receive case: each message is 16 bytes of header and its data. A read may hold
            // several messages, or part of one, which waits in the buffer for the next read.
            this.recvLength+= ReadBytes;
            int messageLength;
            // A message is handled only once its whole length is buffered. For example, if the
            // header value is 100 and recvLength is 200, messageLength is 116 and one message is
            // handled. The 84 bytes left are moved to the front and tested again.
            while (this.recvLength >= 16 && this.recvLength >= (messageLength= 16 + BinaryDataset.Byte2Word(this.recvBuffer, 14))) {
                // The message is parsed from the start of the shared buffer, and the bytes after
                // it are moved there once it has been handled.
                InformationPacketServiceMessage Message= new InformationPacketServiceMessage(this.recvBuffer);

                if (Message.IsValidData()) {
                    switch (Message.Type) {
                    case InformationPacketServiceMessageType.ForwardPacket:
                        InformationPacket Packet= new InformationPacket();
                        // The sender's address comes from the service header, not from the packet
                        // data.
                        Packet.IpAddress= Message.SourceEndpoint.Address;

                        // A packet that fails to parse is dropped without an event. Its bytes are
                        // still removed from the buffer below.
                        if(!Packet.Parse(Message.DataBlock))
                            break;

                        InformationPacketEventArgs EventArg= new InformationPacketEventArgs(Packet, Message.SourceEndpoint);
                        
                        OnReceiveInformationPacket(EventArg);
                        break;

                    case InformationPacketServiceMessageType.Ack:
                        switch (Message.Command) {
                            case InformationPacketServiceCommand.SenderRequest:
                                // The flag is set before Release, so the thread woken in
                                // RequestSenderToken reads the new value.
                                this.haveSenderToken= true;
                                this.tokenOperationCallbackSemaphore.Release();
                                break;
                            case InformationPacketServiceCommand.SenderRelease:
                                this.haveSenderToken= false;
                                this.tokenOperationCallbackSemaphore.Release();
                                break;
                        }
                        break;

                    case InformationPacketServiceMessageType.Notify:
                        switch (Message.Command) {
                            case InformationPacketServiceCommand.NotifyAddressChange:
                                OnListenerAddressChangeReport();
                            break;
                        }
                    break;
                }
            }
                // Shifts the unhandled tail to offset 0. This also runs for invalid messages and
                // unknown types, so the loop always moves past them.
                this.recvLength-= messageLength;
                Array.Copy(this.recvBuffer, messageLength, this.recvBuffer, 0, this.recvLength);
            }

            // The stop request is checked only here, after a read has completed and its messages
            // have been handled.
            if(this.StopFlag == true) {
                pipeClient.Close();
                ListeningFlag = false;
                return;
            }
            else {
                try {
                    this.BeginReceive();
                } catch {
                    OnListenerError();
                }
            }
        }

        /// <summary>
        /// Static callback for BeginRead. The listener instance arrives as the async state set in
        /// BeginReceive.
        /// </summary>
        public static void ReceiveCallbackHandler(IAsyncResult callbackAr) {
            InformationPacketServiceListener listener= (InformationPacketServiceListener) callbackAr.AsyncState;

            listener.ReceivePacket(callbackAr);
        }

        /// <summary>
        /// Returns at once if the token is already held. Otherwise it waits with no timeout for the
        /// Ack. A call from a handler raised by ReceivePacket would block the only thread that
        /// releases the semaphore.
        /// </summary>
        public override bool RequestSenderToken()
        {
            if(haveSenderToken)
            {
                return true;
            }

            try
            {
                InformationPacketServiceMessage message= 
                    new InformationPacketServiceMessage(InformationPacketServiceMessageType.Command,
                        InformationPacketServiceCommand.SenderRequest);
                byte[] messageBytes= message.GetMessageBytes();

                pipeClient.Write(messageBytes, 0, messageBytes.Length);
            }
            catch(Exception e)
            {
                e.GetType();
                return false;
            }
            
            // Waits until the SenderRequest Ack arrives. The result is then whatever the Ack set
            // haveSenderToken to.
            this.tokenOperationCallbackSemaphore.WaitOne();

            return haveSenderToken;
        }

        /// <summary>
        /// Returns true at once when no token is held. Otherwise it sends SenderRelease and blocks
        /// until the Ack clears the flag.
        /// </summary>
        public override bool ReleaseSenderToken()
        {
            if(!haveSenderToken)
            {
                return true;
            }

            try
            {
                InformationPacketServiceMessage message= 
                    new InformationPacketServiceMessage(InformationPacketServiceMessageType.Command,
                        InformationPacketServiceCommand.SenderRelease);
                byte[] messageBytes= message.GetMessageBytes();

                pipeClient.Write(messageBytes, 0, messageBytes.Length);
            }
            catch(Exception e)
            {
                e.GetType();
                return false;
            }
            
            this.tokenOperationCallbackSemaphore.WaitOne();
            return true;
        }

        /// <summary>
        /// Returns false without writing if the token is not held or the packet cannot be built. A
        /// true result means only that the pipe write finished.
        /// </summary>
        public override bool SendPacket (InformationPacket info, IPEndPoint destination) {
            if(!haveSenderToken) {
                return false;
            }

            InformationPacketServiceMessage Message= new InformationPacketServiceMessage 
                (InformationPacketServiceMessageType.Command, InformationPacketServiceCommand.SendData);

            byte[] InfoPacketBytes= info.BuildInformationPacket();
            if(InfoPacketBytes == null) {
                return false;
            }
            Message.DataBlock= InfoPacketBytes;
            // The data length is stored as a ushort, so the packet bytes must fit in 65535.
            Message.DataBlockLength= (ushort)InfoPacketBytes.Length;
            // On outgoing messages, the SourceEndpoint field carries the destination endpoint.
            Message.SourceEndpoint= destination;

            byte[] MessageBytes = Message.GetMessageBytes();
            
			try {
                this.pipeClient.Write(MessageBytes, 0, MessageBytes.Length);
            } catch (Exception e) {
                e.GetType();
                return false;
            }

            return true;
        }

        public override event EventHandler<System.EventArgs> ListenerAddressChangeReportEvent;

        public override event EventHandler<System.EventArgs> ListenerErrorEvent;

        /// <summary>
        /// Raised from the receive loop when a NotifyAddressChange notice arrives. The EventArgs
        /// are empty.
        /// </summary>
        protected override void OnListenerAddressChangeReport () {
            if (this.ListenerAddressChangeReportEvent != null) {
                this.ListenerAddressChangeReportEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raised when a read fails or the next read cannot be started. On a failed read, the pipe
        /// is closed right after this call.
        /// </summary>
        protected override void OnListenerError () {
            if (this.ListenerErrorEvent != null) {
                this.ListenerErrorEvent(this, new EventArgs());
            }
        }
    }
}
