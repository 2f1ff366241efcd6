using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RSI_client
{
    /// <summary>
    /// Frames each message as a netstring: decimal length, a colon, the payload, then a comma. For
    /// example "hi" is sent as "2:hi,".
    /// </summary>
    class NetstringSocket
    {
        private Socket socket;
        private Action<List<string>> callback;

        public NetstringSocket(string server, int port, Action<List<string>> callback)
        {
            this.callback = callback;
            this.socket = ConnectSocket(server,port);
            if (this.callback != null)
            {
                // A zero-byte peek only signals that data is waiting and consumes nothing, so
                // readMessages still sees the whole frame.
                this.socket.BeginReceive(new byte[] {}, 0, 0, SocketFlags.Peek, this.read_callback, null);
            }
        }

        ~NetstringSocket()
        {
            if (this.socket != null)
            {
                this.socket.Close();
            }
        }
        public bool isConnected()
        {
            return socket.Connected;
        }
        void read_callback(IAsyncResult ar)
        {
            try
            {
                socket.EndReceive(ar);
                callback(readMessages());
                // A new peek is posted only after the callback returns; any exception closes the
                // socket and ends the receive loop.
                this.socket.BeginReceive(new byte[] { }, 0, 0, SocketFlags.Peek, this.read_callback, null);
            } catch (Exception e)
            {
                this.socket.Close();
            }
        }

        /// <summary>
        /// Reads whole frames while the socket is open and Poll reports data within one
        /// microsecond; returns an empty list when nothing is waiting. The empty string that a
        /// failed or closed read yields is not a message and is left out.
        /// </summary>
        public List<string> readMessages()
        {
            List<string> rval = new List<string>();
            while (socket.Connected && socket.Poll(1, SelectMode.SelectRead))
            {
                string message = receiveMessage();
                if (message != "")
                {
                    rval.Add(message);
                }
            }
            return rval;
        }
        /// <summary>
        /// Tries each resolved address in order and returns the first that connects; throws only
        /// when every address fails.
        /// </summary>
        static Socket ConnectSocket(string server, int port)
        {
                IPHostEntry hostEntry = Dns.GetHostEntry(server);

                foreach (IPAddress address in hostEntry.AddressList)
                {
                    IPEndPoint ipe = new IPEndPoint(address, port);

                    Socket tempSocket =
                        new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                    try
                    {
                        tempSocket.Connect(ipe);
                    }
                    catch
                    {
                        tempSocket.Close();
                        continue;
                    }

                    if (tempSocket.Connected)
                    {
                        return tempSocket;
                    }
                }

                throw new Exception("Could not connect");
        }

        public void sendMessage(string message)
        {
            // The length counts the payload's UTF-8 bytes, not its characters.
            string netstring = Encoding.UTF8.GetByteCount(message) + ":" + message + ",";

            byte[] bytes = Encoding.UTF8.GetBytes(netstring);

            try
            {
                socket.Send(bytes, bytes.Length, SocketFlags.None);
            } catch (Exception e)
            {
                
            }
        }

        /// <summary>
        /// Returns the payload without its framing; any failure yields an empty string.
        /// </summary>
        public string receiveMessage()
        {
            try {
                byte[] byteBuffer = new byte[1]; //1 byte char buffer
                string length = "";

                // The length prefix is read one byte at a time up to the colon, so no payload byte
                // is consumed early.
                while (true)
                {
                    int bytesReceived = socket.Receive(byteBuffer, byteBuffer.Length, SocketFlags.None);
                    // No byte means the peer closed: closing ours ends the receive loop and
                    // isConnected then reports the loss.
                    if (bytesReceived == 0)
                    {
                        socket.Close();
                        return "";
                    }

                    string nextChar = Encoding.ASCII.GetString(byteBuffer, 0, bytesReceived);

                    if (nextChar == ":")
                    {
                        break;
                    }
                    else
                    {

                        length += nextChar;
                    }
                }
                int len = Int32.Parse(length);
                if (len < 0)
                {
                    throw new Exception("Received message size is not as specified");
                }

                // The extra byte covers the trailing comma; "5:hello," gives len 5 and reads 6
                // bytes after the colon.
                long total = (long)len + 1;

                // Read in chunks so memory grows only with the data actually received.
                byte[] chunk = new byte[(int)Math.Min(total, 8192L)];
                MemoryStream received = new MemoryStream();

                long bytesReceivedMsg = 0;

                string message = "";

                do
                {
                    int toRead = (int)Math.Min(chunk.Length, total - bytesReceivedMsg);
                    int recvBytes = socket.Receive(chunk, 0, toRead, SocketFlags.None);
                    // The peer closed in the middle of the payload: the size check below tells it,
                    // and the next read closes the socket in the length loop.
                    if (recvBytes == 0)
                    {
                        break;
                    }
                    received.Write(chunk, 0, recvBytes);
                    bytesReceivedMsg += recvBytes;
                } while (total > bytesReceivedMsg);
                
                if (total != bytesReceivedMsg)
                {
                    throw new Exception("Received message size is not as specified");
                }
                // Decodes only the first len bytes, dropping the comma; GetBuffer can be longer
                // than the data written, so the count is needed.
                message = Encoding.UTF8.GetString(received.GetBuffer(), 0, len);
                return message;
            }
            catch (Exception e)
            {

            }
            return "";
        }

    }
}
