/*
 * Runs a named-pipe server that accepts clients on background threads and turns each read of the
 * right size into a PIPE_TRANSMISSON_t raised through MessageReceived. Start launches a listener
 * thread that creates pipe instances and waits for a client on each, then hands every connected
 * client to its own Read thread, while an observer thread restarts the listener if it stops.
 * Adding to, removing from and iterating the clients list all lock it, because the listener, the
 * read threads, SendMessage and Stop share it. PipeName must be set before Start, since every new
 * instance is created with it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace PipeServer
{

    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa365600.aspx
    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa365146.aspx

    // Define a delegate for handling messasges
    // Using .Net delegate and event handling system to simplify things
    internal class Server
    {
        public class Client
        {
            public SafeFileHandle handle;
            public FileStream stream;
        }
        public delegate void MessageReceivedHandler(Client client, /* IN */ ref BRILATIA.PIPE_TRANSMISSON_t message);
        /// <summary>
        /// These form the open mode for CreateNamedPipe: duplex access plus overlapped I/O, which
        /// matches the asynchronous FileStream that Read opens on the handle.
        /// </summary>
        public const UInt32 DUPLEX = 0x00000003;
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// Used for both pipe buffers and the read buffer; a message is recognised only when one
        /// read returns exactly half of it, 2048 bytes.
        /// </summary>
        public const int BUFFER_SIZE = 4096;

        public event MessageReceivedHandler MessageReceived;

        private string pipeName;
        public string PipeName
        {
            get { return pipeName; }
            set { pipeName = value; }
        }

        private Thread listenThread;
        private Thread observerThread;

        private bool running;
        public bool Running
        {
            get { return running; }
        }

        private List<Client> clients;

        public Server()
        {
            clients = new List<Client>();
        }

        public void Start()
        {
            listenThread = new Thread(ListenForClients);
            listenThread.Start();

            // Start blocks its caller for about a second, so Running stays false until both
            // threads have been started.
            Thread.Sleep(1000);

            observerThread = new Thread(ObserverThread);
            observerThread.Start();

            running = true;
        }

        private void ObserverThread()
        {
            try
            {
                Thread.Sleep(100);

                while (true)
                {
                    // The listener is replaced whenever it is no longer alive.
                    if (!listenThread.IsAlive)
                    {
                        // The observer checks once a second, so a listener that has ended is
                        // replaced within about a second.
                        listenThread = new Thread(ListenForClients);
                        listenThread.Start();
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        private void ListenForClients()
        {
            try
            {
                while (true)
                {
                    // Pipe mode 0 gives a byte-stream pipe with blocking waits, and 255 allows
                    // unlimited instances; a fresh instance per loop lets each client have its own
                    // handle.
                    SafeFileHandle clientHandle = CreateNamedPipe(pipeName, DUPLEX | FILE_FLAG_OVERLAPPED, 0, 255, BUFFER_SIZE, BUFFER_SIZE, 0, IntPtr.Zero);

                    // Creation failed, so wait 100 ms and retry rather than spin.
                    if (clientHandle.IsInvalid)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    int success = ConnectNamedPipe(clientHandle, IntPtr.Zero);

                    // Zero means no client was connected. The instance is closed and the loop
                    // creates a fresh one.
                    if (success == 0) { clientHandle.Close(); continue; }

                    Client c = new Client();
                    c.handle = clientHandle;

                    // Locked because SendMessage and Stop may be iterating the list on other
                    // threads.
                    lock (clients) clients.Add(c);

                    // Each client gets a dedicated thread, so the listener can go straight back to
                    // creating the next instance.
                    Thread readThread = new Thread(Read);
                    readThread.Start(c);
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        private void Read(object clientObj)
        {
            Client c = (Client)clientObj;
            c.stream = new FileStream(c.handle, FileAccess.ReadWrite, BUFFER_SIZE, true);

            byte[] messageBytes = new byte[BUFFER_SIZE];

            while (true)
            {
                int bytesRead = 0;
                BRILATIA.PIPE_TRANSMISSON_t message;

                try
                {
                    // Any failure, including a stream closed by Stop, ends this client's loop and
                    // runs the cleanup below.
                    bytesRead = c.stream.Read(messageBytes, 0, BUFFER_SIZE);
                }
                catch
                {
                    break;
                }

                // Zero bytes means the client closed its end of the pipe.
                if (bytesRead == 0) break;

                switch (bytesRead)
                {
                    // For example, a read of 2048 bytes is copied into the structure; the buffer
                    // is pinned so PtrToStructure can read from its address, and it is unpinned
                    // before the handler runs.
                    case BUFFER_SIZE / 2:
                        if (MessageReceived != null)
                        {
                            GCHandle fixedArr = GCHandle.Alloc(messageBytes, GCHandleType.Pinned);
                            message = (BRILATIA.PIPE_TRANSMISSON_t)Marshal.PtrToStructure(fixedArr.AddrOfPinnedObject(), typeof(BRILATIA.PIPE_TRANSMISSON_t));
                            fixedArr.Free();
                            MessageReceived(c, ref message);
                        }
                        continue;

                    default:
                        // Any other length, such as a 100-byte read, still notifies subscribers,
                        // using a default message with only these three fields set.
                        message = default(BRILATIA.PIPE_TRANSMISSON_t);
                        message.Version = 1;
                        message.AliveCounter = 3;
                        message.LanguageId = 0;
                        if (MessageReceived != null) MessageReceived(c, ref message);
                        continue;
                }
            }

            // Stop running this thread, clean up
            c.stream.Close();
            c.handle.Close();
            lock (clients) clients.Remove(c);
        }

        /// <summary>
        /// The text is ASCII-encoded, so characters outside ASCII become '?'; write failures are
        /// swallowed so that one broken client does not stop delivery to the rest.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (clients)
            {
                ASCIIEncoding encoder = new ASCIIEncoding();
                byte[] messageBytes = encoder.GetBytes(message);
                foreach (Client c in clients)
                {
                    // A client whose read thread has not opened its stream yet, or that has gone,
                    // is skipped.
                    if (c.stream == null) continue;
                    try
                    {
                        c.stream.Write(messageBytes, 0, messageBytes.Length);
                        c.stream.Flush();
                    }
                    catch (IOException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        internal void Stop()
        {
            // The observer is aborted first so it cannot restart the listener after that is
            // aborted; Start must have run, because both thread fields are dereferenced here.
            observerThread.Abort();
            observerThread = null;
            listenThread.Abort();
            listenThread = null;
            running = false;

            // Closing the streams ends the clients' read threads, which then close the handles.
            lock (clients)
            {
                foreach (Client c in clients)
                {
                    if (c.stream != null) c.stream.Close();
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(string pipeName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Returns nonzero once a client is connected; the listener treats zero as no connection.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);
    }
}
