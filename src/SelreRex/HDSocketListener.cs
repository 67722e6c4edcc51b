/*
 * Serves one connected client with two worker threads. A receive loop splits incoming ASCII text
 * into lines and raises DataReceived for each line. A send loop drains text queued by
 * AddToOutBuffer and writes it as ASCII. StartSocketListener must be called after construction to
 * start the receive thread, which then starts the send thread. A socket error on receive or send,
 * or a zero-byte receive, sets the stop flag, marks the listener for deletion and raises
 * ClientDisconnected. StopSocketListener closes the socket from outside and waits up to one second
 * for the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace SelreRex
{
    public class HDSocketListener
    {
        /// <summary>
        /// Handlers get the listener as sender; data is one text line for DataReceived and the
        /// listener itself for ClientDisconnected.
        /// </summary>
        public delegate void MyEvent(object sender, Object data);

        public event MyEvent DataReceived;
        public event MyEvent ClientDisconnected;

        public Socket m_clientSocket;
        /// <summary>
        /// When true, ProcessClientData drops each received line instead of raising DataReceived.
        /// </summary>
        public bool is_neuroserver = false;

        /// <summary>
        /// Stop flag read by both the receive and the send loops; it is set by socket errors or by
        /// StopSocketListener.
        /// </summary>
        bool m_stopClient = false;
        Thread m_clientListenerThread;
        /// <summary>
        /// Only ever set to true; owners poll it through IsMarkedForDeletion to learn the client is
        /// finished.
        /// </summary>
        bool m_markedForDeletion;

        public bool authenticated = false;

        private DateTime m_lastReceiveDateTime;
        private DateTime m_currentReceiveDateTime;

        /// <summary>
        /// Holds received text not yet ended by a newline, so a line split across two Receive calls
        /// is joined.
        /// </summary>
        private StringBuilder m_oneLineBuf = new StringBuilder();
        /// <summary>
        /// Queued outgoing text, guarded by a lock on itself; AddToOutBuffer appends
        /// Environment.NewLine after each string.
        /// </summary>
        private StringBuilder m_outBuf = new StringBuilder();

        /// <summary>
        /// Static, so one log writer is shared by all instances and created by the first one when
        /// useLog is on.
        /// </summary>
        static StreamWriter logfile;
        bool isFirstSocketclient;
        bool useLog = false;

        /// <summary>
        /// Milliseconds the send loop sleeps when the queue is empty, which bounds how long queued
        /// text waits before it is sent.
        /// </summary>
        public int Write_Latency = 20;

        public HDSocketListener(Socket clientSocket)
        {
            m_clientSocket = clientSocket;
            if (useLog == true)
                if (logfile == null)
                {
                    string logfilename = "log.txt";
                    if (!File.Exists(logfilename))
                    {
                        File.Create(logfilename);
                    }

                    logfile = new StreamWriter(logfilename, false);

                    isFirstSocketclient = true;
                }
        }

        ~HDSocketListener()
        {
            StopSocketListener();
        }

        public void AddToOutBuffer(string s)
        {
            lock (m_outBuf)
            {
                m_outBuf.Append(s + Environment.NewLine);
            }
        }

        public void StartSocketListener()
        {
            if (m_clientSocket != null)
            {
                // With a null socket no thread starts and nothing is received or sent.
                m_clientListenerThread = new Thread(SocketListenerThreadStart);
                m_clientListenerThread.Start();
            }
        }

        private void SocketListenerThreadStart()
        {
            int iRx = 0;
            byte[] byteBuffer = new byte[1024];

            m_lastReceiveDateTime = System.DateTime.Now;
            m_currentReceiveDateTime = System.DateTime.Now;

            // Calls CheckClientCommInterval every 15 seconds, the first time after 15 seconds,
            // until the receive loop ends.
            System.Threading.Timer CheckCommIntervalTimer = new System.Threading.Timer(CheckClientCommInterval, null, 15000, 15000);

            /* Add data-out polling */
            Thread dataOutThread = new Thread(DataOut);
            // The send thread reads the same m_stopClient flag, so it ends once receiving stops.
            dataOutThread.Start();

            // Receive returning 0 bytes means the peer closed; that ends the client like a socket
            // error does.
            while (!m_stopClient)			// data-in polling
            {
                try
                {
                    // Blocks until data arrives; closing the socket from StopSocketListener makes
                    // it throw, which one of the handlers below catches.
                    iRx = m_clientSocket.Receive(byteBuffer);
                    if (iRx == 0) { throw new SocketException((int)SocketError.Disconnecting); }
                    m_currentReceiveDateTime = System.DateTime.Now;
                    ParseReceiveBuffer(byteBuffer, iRx);
                }
                catch (SocketException se)
                {
                    debug(DateTime.Now.ToLongTimeString() + " - SocketException while receiving, marked for delete [" + se.SocketErrorCode.ToString () + "].");
                    m_stopClient = true;
                    m_markedForDeletion = true;
                    if (ClientDisconnected != null)
                    {
                        ClientDisconnected(this, this);
                    }
                }
                catch (Exception)
                {
                    debug(DateTime.Now.ToLongTimeString() + " - unspecified exception, marked for delete.");
                    m_stopClient = true;
                    m_markedForDeletion = true;
                    if (ClientDisconnected != null)
                    {
                        ClientDisconnected(this, this);
                    }
                }
            }
            // Period -1 (Timeout.Infinite) disables the timer so no callback runs after the loop
            // ends.
            CheckCommIntervalTimer.Change(-1, -1);
            CheckCommIntervalTimer = null;
        }

        private void debug(string s)
        {
        }

        private void DataOut(Object obj)
        {
            while (!m_stopClient)
            {
                // Length is read without the lock only as a hint; DataTick reads the buffer again
                // under the lock.
                if (m_outBuf.Length > 0)
                    DataTick(null);
                else
                    Thread.Sleep(Write_Latency);
            }
        }

        private void DataTick(Object state)
        {
            try
            {
                string tmp;
                lock (m_outBuf)
                {
                    // The whole queue is taken and emptied under the lock, so text appended
                    // meanwhile goes into the next batch and is neither lost nor sent twice.
                    tmp = m_outBuf.ToString();
                    m_outBuf.Length = 0;
                    m_outBuf.Capacity = 0;
                }

                if (tmp != "")
                {
                    // StopSocketListener may clear the field meanwhile, so the socket is read once.
                    Socket socket = m_clientSocket;
                    if (socket != null && !m_stopClient)
                    {
                        try
                        {
                            // The whole batch goes out in one Send call; a socket error here ends
                            // the client the same way a receive error does.
                            socket.Send(GetBytes(tmp));
                        }
                        catch (SocketException se)
                        {
                            debug(DateTime.Now.ToLongTimeString() + " - SocketException while sending, marked for delete [" + se.SocketErrorCode.ToString() + "].");
                            m_stopClient = true;
                            m_markedForDeletion = true;
                            if (ClientDisconnected != null)
                            {
                                ClientDisconnected(this, this);
                            }
                        }
                    }
                    if (useLog && isFirstSocketclient == true)
                        logfile.WriteLine("<"+tmp+">");
                }
            }
            catch (System.Net.Sockets.SocketException e)
			{
                debug("Exception " + e);
            }
            catch (System.ArgumentOutOfRangeException e)
			{
                debug("Exception " + e);
            }
            catch (System.ObjectDisposedException e)
			{
                debug("Exception " + e);
            }
            // Pauses 3 ms after each batch, so while the queue stays busy several appended lines
            // tend to go out together.
            Thread.Sleep(3);
        }


        public void StopSocketListener()
        {
            if (m_clientSocket != null)
            {
                // The flag is set before the close, so the exception the blocked Receive then
                // raises ends the loop at once.
                m_stopClient = true;
                m_clientSocket.Close();

                // Waits up to one second; a thread still running after that is aborted.
                m_clientListenerThread.Join(1000);
                if (m_clientListenerThread.IsAlive)
                {
                    m_clientListenerThread.Abort();
                }

                // With the socket field null, a later call, including the one from the finalizer,
                // skips all of this.
                m_clientListenerThread = null;
                m_clientSocket = null;
                m_markedForDeletion = true;
            }
        }

        public bool IsMarkedForDeletion()
        {
            return m_markedForDeletion;
        }

        static byte[] GetBytes(string str)
        {
            // Encoding.ASCII turns any character above 127 into '?'.
            return System.Text.Encoding.ASCII.GetBytes(str);
        }

        private void ParseReceiveBuffer(byte[] byteBuffer, int size)
        {
            string s = Encoding.ASCII.GetString(byteBuffer, 0, size);
            int pos;

            m_oneLineBuf.Append(s);

            // Line ends are normalised: each CR becomes LF, and each Replace pass halves a run of
            // LFs, so runs of up to eight collapse to one. A CR LF pair split across two receives
            // still yields one empty line.
            m_oneLineBuf.Replace('\r', '\n');
            m_oneLineBuf.Replace("\n\n", "\n");
            m_oneLineBuf.Replace("\n\n", "\n");
            m_oneLineBuf.Replace("\n\n", "\n");
            lock (m_oneLineBuf)
            {

                // Each complete line goes out without its LF; the text after the last LF stays for
                // the next receive.
                while ((pos = m_oneLineBuf.ToString().IndexOf("\n")) != -1)
                {
                    ProcessClientData(m_oneLineBuf.ToString(0, pos));
                    m_oneLineBuf.Remove(0, pos + 1);
                }
            }
        }

        private void ProcessClientData(string oneLine)
        {
            if (is_neuroserver == false)
            {
                // Raised on the receive thread, so a slow handler delays the next Receive.
                DataReceived(this, oneLine);
            }
        }

        private void CheckClientCommInterval(Object o)
        {
        }
    }
}
