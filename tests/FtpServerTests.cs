/*
 * Drives the FTP server end to end over loopback. A static field starts one Listener on a free
 * port in a background thread, and every test in the class shares it while opening its own control
 * connection. Commands go out through Send, which writes one ASCII line ending in CRLF and reads
 * back one reply through Reply. Data transfers use a second connection: either the test parses the
 * PASV reply and connects, or it listens locally and announces its port with PORT. Receive then
 * reads that connection to its end before expecting the closing 226. Each test gets a fresh
 * temporary folder, which Dispose deletes along with the control connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LightFTPServer.Tests
{
    // Speaks FTP over loopback to the real Listener, started as Listener.Main starts it.
    public class FtpServerTests : IDisposable
    {
        /// <summary>
        /// Initialising this static field runs StartServer once, the first time the class is used,
        /// so all tests talk to the same server.
        /// </summary>
        static readonly int Port = StartServer();
        /// <summary>
        /// A GUID in N format, 32 hex digits with no dashes, keeps each test's folder apart from
        /// the others.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lightftp" + Guid.NewGuid().ToString("N"));
        TcpClient control;
        StreamReader reader;

        static int StartServer()
        {
            // Binding port 0 asks the system for a free port, and stopping the probe releases it
            // so the Listener can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Set before the Listener is created, because the greeting and the PASV reply are
            // asserted to carry 127.0.0.1.
            Listener.myCurrentActiveIP = IPAddress.Loopback;
            var listener = new Listener(port, new ConsoleLog());
            // Start returns without waiting, so the server may not accept connections yet; Connect
            // copes with this by retrying.
            new Thread(listener.StartListen) { IsBackground = true }.Start();
            return port;
        }

        public FtpServerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            if (control != null)
                control.Close();
            Directory.Delete(folder, true);
        }

        string Connect()
        {
            // Up to 50 refused attempts are retried 100 ms apart, about five seconds in all, and
            // the exception filter lets the 51st failure propagate.
            for (int tries = 0; control == null; tries++)
            {
                try { control = new TcpClient("127.0.0.1", Port); }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
            // The 10-second read timeout makes a missing reply fail the test instead of hanging
            // it.
            control.ReceiveTimeout = 10000;
            // The reader buffers ahead, so it is kept in a field and all later reads on this
            // connection go through it.
            reader = new StreamReader(control.GetStream(), Encoding.ASCII);
            return Reply();
        }

        void Login()
        {
            Connect();
            Assert.StartsWith("331 ", Send("USER <USERNAME>"));
            Assert.Equal("230 Logged in.", Send("PASS <PASSWORD>"));
        }

        void LoginInFolderWithAFile()
        {
            // The 5 bytes of "hello" are what SIZE later reports as "213 5".
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
            Login();
            Assert.StartsWith("250 ", Send("CWD " + folder));
        }

        // Reads one reply; the lines of a multi-line reply are joined by '\n'.
        string Reply()
        {
            string line = reader.ReadLine(), reply = line;
            // A line starting with three digits and a space ends the reply, so '211-Features:',
            // 'UTF8', '211 End' become one string; a null line from a closed connection makes
            // IsMatch throw.
            while (!Regex.IsMatch(line, @"^\d{3} "))
                reply += "\n" + (line = reader.ReadLine());
            return reply;
        }

        string Send(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            control.GetStream().Write(bytes, 0, bytes.Length);
            return Reply();
        }

        TcpClient Passive()
        {
            // The 227 reply gives the port as two bytes, so "(127,0,0,1,195,80)" means 195*256+80
            // = 50000; the data connection opens before the transfer command is sent.
            Match m = Regex.Match(Send("PASV"), @"^227 .*\(127,0,0,1,(\d+),(\d+)\)");
            Assert.True(m.Success);
            return new TcpClient("127.0.0.1", int.Parse(m.Groups[1].Value) * 256 + int.Parse(m.Groups[2].Value));
        }

        TcpListener Active()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is split the same way, so 50000 goes out as 195,80; the listener is
            // returned without accepting, and the server connects when a transfer runs.
            Assert.StartsWith("200 ", Send("PORT 127,0,0,1," + (port / 256) + "," + (port % 256)));
            return listener;
        }

        // Sends a command that sends data to the client, reads that data and the closing 226.
        string Receive(string command, Func<TcpClient> open)
        {
            // The data is read only after the 150 reply, and CopyTo runs until the server closes
            // the data connection; only then is the 226 expected.
            Assert.StartsWith("150 ", Send(command));
            var data = new MemoryStream();
            using (TcpClient connection = open())
                connection.GetStream().CopyTo(data);
            Assert.StartsWith("226 ", Reply());
            // ASCII decoding turns bytes above 127 into '?', which is why callers compare against
            // the same decoding of the expected bytes.
            return Encoding.ASCII.GetString(data.ToArray());
        }

        [Fact]
        public void GreetingNamesTheAddressAndLoginTakesOnlyTheRightPassword()
        {
            Assert.StartsWith("220 127.0.0.1 ", Connect());
            Assert.StartsWith("331 ", Send("USER <USERNAME>"));
            // After the 530 the test starts over with USER before sending the right password.
            Assert.Equal("530 Login incorrect", Send("PASS wrong"));
            Assert.StartsWith("331 ", Send("USER <USERNAME>"));
            Assert.Equal("230 Logged in.", Send("PASS <PASSWORD>"));
        }

        [Fact]
        public void SessionCommandsAnswer()
        {
            Login();
            Assert.StartsWith("215 ", Send("SYST"));
            Assert.StartsWith("200 ", Send("NOOP"));
            Assert.StartsWith("257 \"/\"", Send("PWD"));
            Assert.Equal("211-Features:\nUTF8\n211 End", Send("FEAT"));
            Assert.Equal("200 Type set to ASCII", Send("TYPE A"));
            Assert.Equal("200 Type set to IMAGE", Send("TYPE I"));
            Assert.StartsWith("502 ", Send("XYZZ"));
        }

        [Fact]
        public void FoldersAreChangedMadeAndRemoved()
        {
            Login();
            Assert.StartsWith("250 ", Send("CWD " + folder));
            // A refused CWD leaves the current folder unchanged, so the next MKD still creates sub
            // inside folder.
            Assert.StartsWith("550 ", Send("CWD " + folder + "/missing"));
            Assert.StartsWith("257 ", Send("MKD sub"));
            Assert.True(Directory.Exists(Path.Combine(folder, "sub")));
            Assert.StartsWith("250 ", Send("CWD sub"));
            Assert.Equal("250 \"" + folder + "\" is new cwd.", Send("CDUP"));
            Assert.StartsWith("250 ", Send("RMD sub"));
            Assert.False(Directory.Exists(Path.Combine(folder, "sub")));
            Assert.StartsWith("257 ", Send("MKD v1.0"));
            Assert.StartsWith("250 ", Send("CWD v1.0"));
        }

        [Fact]
        public void FilesAreStoredSizedRetrievedResumedAndDeleted()
        {
            string path = folder + "/data.bin";
            // CR, LF, 26 and bytes above 127 are included, so an exact match with
            // File.ReadAllBytes shows the image-type transfer kept every byte.
            byte[] content = { 0, 1, 2, 255, 13, 10, 26, 128 };
            Login();
            Send("TYPE I");
            TcpClient upload = Passive();
            Assert.StartsWith("150 ", Send("STOR " + path));
            // Closing the upload connection ends the file, and only after that does the 226
            // arrive.
            using (upload)
                upload.GetStream().Write(content, 0, content.Length);
            Assert.StartsWith("226 ", Reply());
            Assert.Equal(content, File.ReadAllBytes(path));

            Assert.Equal("213 8", Send("SIZE " + path));
            TcpClient download = Passive();
            Assert.Equal(Encoding.ASCII.GetString(content), Receive("RETR " + path, () => download));
            // REST 5 makes the next RETR start at offset 5, which returns bytes 13, 10, 26; the
            // third RETR returns the whole file again, so the offset applied to one transfer.
            Assert.StartsWith("350 ", Send("REST 5"));
            download = Passive();
            Assert.Equal(Encoding.ASCII.GetString(content, 5, 3), Receive("RETR " + path, () => download));
            download = Passive();
            Assert.Equal(Encoding.ASCII.GetString(content), Receive("RETR " + path, () => download));
            Assert.StartsWith("250 ", Send("DELE " + path));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SizeOfABareNameLooksInTheCurrentFolder()
        {
            LoginInFolderWithAFile();
            Assert.Equal("213 5", Send("SIZE a.txt"));
            Assert.StartsWith("550 ", Send("SIZE"));
        }

        [Fact]
        public void NamesWithTwoDotsStayBelowTheCurrentFolder()
        {
            LoginInFolderWithAFile();
            Directory.CreateDirectory(folder + "/sub");
            // A file name with two dots inside it is still deleted at the end, while the
            // parent-step forms below are refused with 550.
            File.WriteAllText(folder + "/sub/b..txt", "");
            Send("CWD sub");
            TcpClient upload = Passive();
            Assert.StartsWith("150 ", Send("STOR ..\\up.txt"));
            // The upload connection is closed without sending data, and the reply is still 550
            // with no file created above sub.
            upload.Close();
            Assert.StartsWith("550 ", Reply());
            Assert.False(File.Exists(folder + "/up.txt"));
            using (TcpClient download = Passive())
            {
                Assert.StartsWith("150 ", Send("RETR ..\\a.txt"));
                Assert.StartsWith("550 ", Reply());
            }
            Assert.StartsWith("550 ", Send("SIZE ..\\a.txt"));
            Assert.StartsWith("550 ", Send("SIZE " + folder + "/sub/../a.txt"));
            Assert.StartsWith("550 ", Send("DELE ..\\a.txt"));
            Assert.True(File.Exists(folder + "/a.txt"));
            Assert.StartsWith("250 ", Send("DELE b..txt"));
            Assert.False(File.Exists(folder + "/sub/b..txt"));
        }

        [Fact]
        public void ListAndNlstGoThroughPort()
        {
            LoginInFolderWithAFile();
            // Active() runs while the argument is built, so PORT is sent before LIST, and
            // AcceptTcpClient is called only after the 150 reply.
            Assert.Contains(" a.txt\r\n", Receive("LIST", Active().AcceptTcpClient));
            Assert.Contains(" a.txt\r\n", Receive("NLST", Active().AcceptTcpClient));
        }

        [Fact]
        public void PortAfterPasvIsUsed()
        {
            LoginInFolderWithAFile();
            TcpClient passive = Passive();
            Assert.Contains(" a.txt\r\n", Receive("LIST", () => passive));
            // A PORT sent after a PASV transfer makes the next LIST connect out to the test's
            // listener.
            Assert.Contains(" a.txt\r\n", Receive("LIST", Active().AcceptTcpClient));
        }

        [Fact]
        public void QuitSaysGoodbyeAndCloses()
        {
            Login();
            Assert.Equal("221 Goodbye!", Send("QUIT"));
            // A null line means the server closed the control connection.
            Assert.Null(reader.ReadLine());
        }

        [Fact]
        public void ClosingInMidLineEndsTheSession()
        {
            Login();
            // NOOP is sent without CRLF and the send side is then shut down, so the server sees
            // end of input in mid-line.
            control.GetStream().Write(Encoding.ASCII.GetBytes("NOOP"), 0, 4);
            control.Client.Shutdown(SocketShutdown.Send);
            Assert.Equal("221 Goodbye!", reader.ReadLine());
            Assert.Null(reader.ReadLine());
        }
    }
}
