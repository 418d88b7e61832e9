/*
 * Talks to a local named pipe called "linphonec-" plus the current user name: commands go out as
 * UTF-8 bytes and the replies are printed to the console. Reads run as a chain of asynchronous
 * callbacks that collect bytes into a shared buffer until a read returns zero bytes, then print
 * what arrived and read again. A zero-byte read with nothing collected is taken as the server
 * closing the pipe, and the client connects a new one. write waits while an answer is pending and
 * only a completed connect clears that wait, so each command is followed by a reconnect before the
 * next is sent.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Text;

namespace NativeSoftphoneHandler
{
    public class PipeClient
    {
        private NamedPipeClientStream pipeClient     = null;
        private BufferedStream bs                    = null;
        private UTF8Encoding streamEncoding;
        private byte[] buffer = new byte[10000];
        private int offset = 0;
        public bool connected = false;
        bool connecting = false;
        private bool waitingforanswer = false;

        public PipeClient()
        {
            streamEncoding = new UTF8Encoding();
            connected = Connect(true);
        }

        private bool Connect(bool firstConnect)
        {
            // Stops a second Connect from running while one is in progress; that caller gets false
            // and the current pipe is kept.
            if (connecting)
                return false;

            connecting = true;

            string conname = "linphonec-" + System.Environment.UserName;

            pipeClient = new NamedPipeClientStream(
                    "." /*server*/
                    , conname
                    , PipeDirection.InOut
                    , PipeOptions.Asynchronous
                    , TokenImpersonationLevel.Impersonation);

            // A new pipe starts with an empty read buffer, dropping any partial reply collected
            // from the old one.
            offset = 0;

            if (firstConnect)
                Console.WriteLine("Connecting to pipe: " + conname);

            try
            {
                _connect();
            }
            catch (Exception ex)
            {
                // A connect that fails within the 2000 ms timeout ends the whole process after
                // these cleanup calls.
                Program.writeConnectFailed();
                Thread.Sleep(100);
                Program.killLinphonec();
                Program.killAppCrashWindows();

                Environment.Exit(0);

                Console.WriteLine(ex);

                connecting = false;

                return false;
            }

            connecting = false;
            return true;
        }

        public void close()
        {
            if (pipeClient.IsConnected) pipeClient.Close();
        }

        private void _connect()
        {
            pipeClient.Connect(2000);

            // prime the buffer!
            bs = new BufferedStream(pipeClient, 10000);
            // ReadMode can only be set once the pipe is connected, which is why it follows
            // Connect.
            if (OperatingSystem.IsWindows())
                pipeClient.ReadMode = PipeTransmissionMode.Message;

            bs.BeginRead(this.buffer, 0, this.buffer.Length,
                               new AsyncCallback(this.OnRead_Completed),
                               null);

            waitingforanswer = false;
        }

        public void write(string outString)
        {
            // waitingforanswer is set by _write and cleared only by _connect, so this polls every
            // millisecond until the reconnect that follows the previous answer.
            while (waitingforanswer)
            {
                Thread.Sleep(1);
            }
            _write(outString);
        }

        private void _write(string outString)
        {
            // An empty command returns before the flag is set, so it does not make the next write
            // wait.
            if (outString == "" || outString == null)
                return;

            //write to Linphone
            Byte[] bRequest = streamEncoding.GetBytes(outString);

            // the answer may come, and the reconnect replace pipeClient, before BeginWrite returns
            waitingforanswer = true;
            NamedPipeClientStream pipe = pipeClient;
            pipe.BeginWrite(bRequest, 0, bRequest.Length,
                new System.AsyncCallback(this.OnWrite_Completed), pipe);
            pipe.Flush();

            // On Windows this blocks until the server has read all the written bytes.
            if (OperatingSystem.IsWindows())
                pipe.WaitForPipeDrain();
        }

        // read callback handler
        private void OnRead_Completed(IAsyncResult ar)
        {
            string result = null;

            try
            {
                int cbRead = 0;
                try
                {
                    cbRead = bs.EndRead(ar);
                }
                catch (Exception)
                {
                    Console.WriteLine("read exception");
                    // Returning here starts no further read, so the read chain ends.
                    return; 
                }

                if (cbRead > 0)
                {
                    offset += cbRead;
                    // Each partial read appends at offset; e.g. reads of 40 then 25 bytes leave
                    // offset at 65, and the next read may fill the remaining 9935 bytes.
                    bs.BeginRead(this.buffer, offset, this.buffer.Length - offset, new AsyncCallback(this.OnRead_Completed), null);
                }
                else if (offset != 0)
                {
                    // Transform bytes to string and print it
                    result = streamEncoding.GetString(buffer, 0, offset);
                    offset = 0;
                    // before the read below can reconnect and let the next command's answer come first
                    Console.Write(result);

                    // prime for more!
                    bs.BeginRead(this.buffer, offset, this.buffer.Length - offset, new AsyncCallback(this.OnRead_Completed), null);
                }
                else
                {
                    // Zero bytes with nothing buffered means the server side has closed; Connect
                    // replaces the pipe and its _connect starts a new read chain.
                    Connect(false);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("read error: " + ex);
            }
        }

        // END --- read callback handler

        // write callback handler
        private void OnWrite_Completed(IAsyncResult ar)
        {
            try
            {
                pipeClient.EndWrite(ar);
            }
            catch (Exception)
            {
            }
        }
        // END -- write callback handler
    }



}
