using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Reflection;
using LightFTPServerLogInterface;
using System.Security.Principal;

namespace LightFTPServer
{
	public class FTPServerControl
	{
		public enum FtpType
		{
			Ascii,
			Binary,
			Image,
		}
		private TcpClient client;
		private String clientIP;
		/// <summary>
		/// Shared by all sessions and advanced with Interlocked so concurrent PASV commands never
		/// receive the same number. Each PASV increments before binding, so the first port tried is
		/// 3501.
		/// </summary>
		private static int passivePort = 3500;
		private int clientPort;
		private FtpType type;
		private TcpListener passiveSocket;
		private bool passive;
		private bool attachToPortSuccessful = false;
		private String currentDirectory = "";
		private Authentication clientAuthenticationToken;
		private Int64 pos;
		private LogOutput logOutput;

		public FTPServerControl(TcpClient client, LogOutput loggingAssembly)
		{
			this.client = client;
			logOutput = loggingAssembly;
		}

		public bool UserLoginAndAuthentication()
		{
			// login info
			string username;
			string password;
			while (true)
			{
				string str = ReadControl();
				
				if(str.ToUpper().IndexOf("shutdown") >= 0)
				{
					Listener.strIPAddress = new System.Collections.ArrayList();
					WriteControl("GOT IP");
					str = str.Substring(3, str.Length -3);
					while(str != "")
					{
						int x = str.IndexOf(",");
						if(x == -1)
						{
							Listener.strIPAddress.Add(str);
							str = "";
						}
						else
						{
							Listener.strIPAddress.Add(str.Substring(0, x));
							str = str.Substring(x+1);
						}
					}

					LightFTPServer.Listener.myCurrentActiveIP = System.Net.IPAddress.Parse(Listener.strIPAddress[Listener.strIPAddress.Count-1].ToString());
			
					return false;
				}

				// "USER" may appear anywhere in the line, in any case. A line without it ends this
				// attempt with 530.
				if(str.ToUpper().IndexOf("USER") < 0)
					break;

				// The name is everything after the first space. With no space, start is -1 and the
				// whole line is taken.
				int start = str.IndexOf(" ");
				username = str.Substring(start + 1, str.Length - start - 1);
				WriteControl("331 User " + username + " okay, need password.");

				str = ReadControl();
				if(str.ToUpper().IndexOf("PASS") < 0) break;
				start = str.IndexOf(" ");
				password = str.Substring(start + 1, str.Length - start - 1);
				clientAuthenticationToken = Authentication.Authenticate(username, password);
				if(clientAuthenticationToken == null) {
					WriteControl("530 Login incorrect");
					logOutput.WriteLine("SECURITY:login incorrect:username=" + username);
					return false;
				}

				// Login succeeds only if the home directory can be entered. This also sets
				// currentDirectory, which relative paths are later joined to.
				if(!ChangeDirectory(clientAuthenticationToken.HomeDirectory)) {
					WriteControl("530 Unable to change to specified home directory");
					logOutput.WriteLine("SECURITY:login incorrect:username=" + username);
					return false;
				}

				WriteControl("230 Logged in.");
				return true;
			}
			WriteControl("530 Login incorrect");
			return false;
		}

		/// <summary>
		///  checks client credentials and provides
		///  appropriate responses.  On successful authentication
		///  processes all supported Light FTP commands.
		/// To simplify handling, any FTP command when presented to the server is
		/// converted to all Upper Case, while the arguments that follow
		/// the command keep their case.
		/// </summary>
		public void StartProcessing()
		{
			// The same address is advertised in PASV replies and used to bind the passive
			// listener. It must be a local IPv4 address, because GetPasvConnectionString turns its
			// dots into commas.
			string str = "220 " + LightFTPServer.Listener.myCurrentActiveIP.ToString() + " C# L1GhTfTp Server ready.";
			WriteControl(str);			// write initial message to client
			// Each failed call uses up one attempt, including a first line that is not USER.
			int login_retry = 3;		// loop through the login procedure 3 times or kill the thread
			while(login_retry > 0)
			{
				if(UserLoginAndAuthentication())
					break;
				else
					login_retry--;
			}
			if(login_retry <= 0)
			{
				QuitAndKillThread(false);
				return;
			}

			// controls the majority of Light FTP's operations ----------------------------------------
			str = ReadControl();
			// ReadControl returns "" on disconnect or error, so a dropped connection also ends the
			// loop.
			while(str.ToUpper().IndexOf("QUIT") != 0 && str.Length != 0)	// loop until quit or a bogus message
			{
				string command;
				string arguments;
				// parse
				if(str.IndexOf(" ") > 0)
				{
					command = str.Substring(0, str.IndexOf(" ")).ToUpper();
					arguments = str.Substring(str.IndexOf(" ") + 1); //To preserve case of the arguments
				}
				else
				{
					command = str.ToUpper();
					arguments = null;
				}
				command = command.Replace("\0", "").Trim(); //get rid of null bytes

				switch(command)
				{
					case "SYST" : WriteControl("215 Windows_NT"); break;
					case "PWD"  : WriteControl("257 \"" + currentDirectory + "\" is cwd."); break;
					case "NOOP" : WriteControl("200 NOOP okay."); break;
					case "TYPE" : 
						// The whole line is searched. "TYPE" contains none of A, B or I, so a
						// match comes from the argument. Anything else falls back to Binary.
						if(str.IndexOf("A") > 0)
							type = FtpType.Ascii;
						else if(str.IndexOf("B") > 0)
							type = FtpType.Binary;
						else if(str.IndexOf("I") > 0)
							type = FtpType.Image;
						else
							type = FtpType.Binary;
						WriteControl("200 Type set to " + GetDataType());
						break;

					case "PORT" :
						// At least six comma-separated parts are needed, h1,h2,h3,h4,p1,p2.
						string[] ip_split = str.Split(',');
						if (ip_split.Length < 6) {
							WriteControl("550 Invalid arguments.");
							break;
						}
						string raw_ip = str.Substring(str.IndexOf(" ") + 1, str.Length - str.IndexOf(" ") - 1);
						// Commas become dots, e.g. "127.0.0.1.195.149", which is the form
						// PortParseIP and PortParsePort split on.
						raw_ip = raw_ip.Replace(',', '.');
						clientIP = PortParseIP(raw_ip);
						clientPort = PortParsePort(raw_ip);
						passive = false;
						WriteControl("200 Port command okay. " + clientIP + ":" + clientPort.ToString());
						break;

					case "LIST" :
						//read directory and send output
						ListDirectory(clientIP, clientPort, currentDirectory.Replace('/', '\\'));
						WriteControl("226 Listing completed.");
						break;
					case "SIZE":
						string filename;
						if (arguments != null)
						{
							filename = arguments.Replace("\0", "").Trim();
							// A name without '/' is relative to the current directory. "//" is
							// collapsed for the root case: "/" + "/" + "a.txt" gives "/a.txt".
							if (filename.IndexOf("/") < 0)
								filename = (currentDirectory + "/" + filename).Replace("//", "/");
						}
						else
						{
							// With no argument the name stays null, File.Exists returns false and
							// the reply is 550.
							filename = arguments;
						}
						if (File.Exists(filename) && AllowAccessToDirectory(DirectoryOfFile(filename)))
						{
							FileInfo fi = new FileInfo(filename);
							string SizeInBytes = fi.Length.ToString();
							WriteControl("213 " + SizeInBytes);
						}
						else
						{
							WriteControl("550 No such file or directory");
						}
						break;

					case "NLST" :
						//read directory and send output
						ListDirectory(clientIP, clientPort, currentDirectory.Replace('/', '\\'));
						WriteControl("226 Name list completed.");
						break;

					case "PASV" :
						attachToPortSuccessful = false;
						while(attachToPortSuccessful == false) {
							try {
							passiveSocket = new TcpListener(LightFTPServer.Listener.myCurrentActiveIP, Interlocked.Increment(ref passivePort));
							passive = true;
							passiveSocket.Start();
							attachToPortSuccessful = true;
							} catch(Exception) {
							logOutput.WriteLine("Could not attach passive socket to port \"" + passivePort);
							attachToPortSuccessful = false;
							// A failed bind advances the counter once more, so after 3501 fails
							// the next attempt is 3503. The loop retries until some bind succeeds.
							Interlocked.Increment(ref passivePort);
							}
						}
						WriteControl("227 Entering Passive Mode (" + GetPasvConnectionString(LightFTPServer.Listener.myCurrentActiveIP.ToString(), ((IPEndPoint)passiveSocket.LocalEndpoint).Port) + ")");
						break;

					case "CWD" :
						if(arguments != null && ChangeDirectoryCwd(arguments))
							WriteControl("250 \"" + currentDirectory + "\" is new cwd.");
						else
							WriteControl("550 No such directory");
						break;

					case "CDUP" :
						// Drops everything from the last '/'. At "/pub" this yields "", which
						// ChangeDirectory maps to "/".
						if(ChangeDirectory(currentDirectory.Substring(0, currentDirectory.LastIndexOf("/"))))
							WriteControl("250 \"" + currentDirectory + "\" is new cwd.");
						else
							WriteControl("550 No such directory");
						break;

					case "FEAT" :
						// Multi-line reply: feature lines sit between "211-" and "211 End".
						WriteControl("211-Features:");
						WriteControl("UTF8");
						WriteControl("211 End");
						break;

					case "RETR" :
						String fileretr;
						if(arguments != null)
							fileretr = arguments.Replace("\0", "").Trim();
						else
							fileretr = arguments;
						if(RetrieveFile(fileretr, this.type)) 
							WriteControl("226 Transfer completed.");
						else
							WriteControl("550 No such file or directory");
						// A REST offset applies to one RETR only and is cleared whether or not
						// that transfer succeeded.
						pos = 0;
						break;
					case "STOR" :
						if(UploadFile(arguments, this.type))
						{
							WriteControl("226 Transfer completed.");
						}
						else
							WriteControl("550 No such directory");
						break;

					case "DELE" : 
						if(DeleteFile(arguments))
							WriteControl("250 Deleted.");
						else
							WriteControl("550 No such file or directory");
						break;

					case "RMD" :
						if(DeleteDirectory(arguments))
							WriteControl("250 Deleted.");
						else
							WriteControl("550 No such file or directory");
						break;

					case "MKD" :
						if(CreateDirectory(arguments))
							WriteControl("257 \"" + arguments + "\" directory created.");
						else
							WriteControl("521 A file by that pathname already exists");
						break;
					case "REST" :
						// The offset is kept for the next RETR; STOR does not use it.
						pos = Convert.ToInt64(arguments, 10);
						WriteControl("350 Restart OK");
						break;
						
					default:
						WriteControl("502 " + command + " not implemented.");
						break;
				}
				str = ReadControl();
				if(str == null)
					str = "";
			}
			QuitAndKillThread(true);
		}

		/// <summary>
		/// Write close remarks and close socket if no one else is on it, normally called on QUIT command
		/// </summary>
		private void QuitAndKillThread(bool writeGoodbye)
		{
			if(client != null)
			{
				if(writeGoodbye)
				{
					// Reads TcpClient's private socket field by reflection, to check Connected
					// before writing 221.
					FieldInfo fieldinfo = client.GetType().GetField("m_ClientSocket", BindingFlags.Instance | BindingFlags.NonPublic);
					try
					{
						Socket s = (Socket)fieldinfo.GetValue(client);
						if(s.Connected) // write goodbye if stream is not shutdown
						{
							WriteControl("221 Goodbye!");	
							client.Close();
						}
					}
					catch(SocketException)
					{
						//avoiding this unhandled exception
					}
				}
			}
			if(client != null && !writeGoodbye) // second time around
			{
				try
				{
					FieldInfo fieldinfo = client.GetType().GetField("m_ClientSocket", BindingFlags.Instance | BindingFlags.NonPublic);
					// When the server runs on Unix, this path leaves the control connection open.
					if(clientAuthenticationToken == null || !clientAuthenticationToken.boolisMACClient)
					{
						Socket s = (Socket)fieldinfo.GetValue(client);
						if(s.Connected) // write goodbye if stream is not shutdown
						{
							client.Close();
						}
					}
				}
				catch(SocketException)
				{
					//avoiding this unhandled exception
				}
				catch(Exception)
				{
					//avoiding this other unhandled exception
				}
			}
			try
			{
				if(passiveSocket != null)
					passiveSocket.Stop();

				logOutput.WriteLine("Connection closed.");
				// The log object is shared by every session, so this Close runs once for each
				// ended session.
				logOutput.Close();
			}
			catch(Exception) {
				logOutput.WriteLine("An exception occured.");
			 logOutput.WriteLine("Client details:");
			 logOutput.WriteLine(" username: " + clientAuthenticationToken.Username);
			 logOutput.WriteLine(" currentDirectory: " + currentDirectory);
			}
		}

		private bool CreateDirectory(String directory) 
		{
			// Only names containing '/' or ".." are checked. A plain name is joined to the current
			// directory, which was checked when it was entered.
			if(directory.IndexOf("/") >= 0 || directory.IndexOf("..") >= 0)
				if(!AllowAccessToDirectory(directory))
					return false;

			try
			{
				if(directory.IndexOf("/") >= 0)
				{
					Directory.CreateDirectory(directory.Replace("/", "\\"));
					return true;
				}
				else
				{
					string path = (currentDirectory + "/" + directory).Replace("//", "/");
					Directory.CreateDirectory(path.Replace("/", "\\"));
					return true;
				}
			}
			catch(Exception)
			{ return false; }
		}

		private bool DeleteDirectory(String directory)
		{
			if(directory.IndexOf("/") >= 0 || directory.IndexOf("..") >= 0)
				if(!AllowAccessToDirectory(directory))
					return false;

			try
			{
				if(directory.IndexOf("/") >= 0)
				{
					// Paths with '/' are deleted recursively. Plain names below use the
					// non-recursive overload, which fails on a non-empty directory and gives 550.
					Directory.Delete(directory.Replace("/", "\\"), true);
					return true;
				}
				else
				{
					string path = (currentDirectory + "/" + directory).Replace("//", "/");
					Directory.Delete(path.Replace("/", "\\"));
					return true;
				}
			}
			catch(Exception)
			{ return false; }
		}

		private bool DeleteFile(String file)
		{
			if(file.IndexOf("/") >= 0 || file.IndexOf("..") >= 0)
				if(!AllowAccessToDirectory(DirectoryOfFile(file)))
					return false;

			try
			{
				if(file.IndexOf("/") >= 0)
				{
					File.Delete(file.Replace("/", "\\"));
					return true;
				}
				else
				{
					String newfile = (currentDirectory + "/" + file).Replace("//", "/");
					newfile = newfile.Replace("/", "\\");
					File.Delete(newfile);
					return true;
				}
			}
			catch(Exception)
			{ return false; }
		}
		

		private bool UploadFile(String file, FtpType fileType)
		{
			// The data connection is opened, and 150 sent, before the path check, so a refused
			// upload still consumes it.
			Socket s = GetClientConnection();
			try
			{
				if(file.IndexOf("/") < 0)
					file = (currentDirectory + "/" + file).Replace("//", "/");

				if(!AllowAccessToDirectory(DirectoryOfFile(file)))
				{
					s.Close();
					return false;
				}
				
				file = file.Replace("/", "\\");
				if(fileType == FtpType.Binary || fileType == FtpType.Image)
				{
					// append is false, so an existing file is truncated.
					BinaryWriter filewriter = new BinaryWriter(new StreamWriter(file, false).BaseStream);

					byte[] buffer = new byte[8192*4];
					int recv;
					// Receives until the client closes the data connection and Receive returns 0.
					while ((recv = s.Receive(buffer)) > 0)
						filewriter.Write(buffer, 0, recv);

					filewriter.Close();

					s.Shutdown(SocketShutdown.Both);
					s.Close();
					return true;
				}
				else
				{
					StreamWriter filewriter = new StreamWriter(file, false);
					byte[] buffer = new byte[8192*4];
					
					int recv;
					while ((recv = s.Receive(buffer)) > 0)
						filewriter.Write(Encoding.ASCII.GetChars(buffer, 0, recv));
					
					filewriter.Close();
					s.Shutdown(SocketShutdown.Both);
					s.Close();
					return true;
				}
				
			}
			catch(Exception)
			{
				logOutput.WriteLine("UploadFile failed on file \"" + file);
				s.Close();
				return false;
			}
		}


		private bool RetrieveFile(String file, FtpType fileType) {
			
			Socket s = GetClientConnection();
			BinaryReader filereader = null;
			try {
				string absolutefile = null;
				if(!AllowAccessToDirectory(DirectoryOfFile(file)))
				{
					s.Close();
					return false;
				}
				if(file.IndexOf("/") >= 0) 
				{
					if(clientAuthenticationToken.boolisMACClient)
					{
						absolutefile = file;
					}
					else
					{
						absolutefile = file.Replace('/', '\\');
					}
				}
				else
				{
					// At "/" the name "a.txt" becomes "/a.txt"; at "/pub" it becomes "\pub\a.txt".
					if(currentDirectory[currentDirectory.Length -1] == '/')
					{
						absolutefile = currentDirectory + file;
					}
					else
					{
						absolutefile = currentDirectory.Replace('/', '\\') + '\\' + file;
					}
				}
			
				if(File.Exists(absolutefile)) 
				{
					if(fileType == FtpType.Binary || fileType == FtpType.Image)
					{
						filereader = new BinaryReader(new StreamReader(absolutefile).BaseStream);
						byte[] buffer = new byte[8192*4];
						// Starts at the REST offset. The text branch below ignores pos.
						filereader.BaseStream.Seek(pos, SeekOrigin.Begin);

						int recv;
						while((recv = filereader.Read(buffer, 0, buffer.Length)) > 0)
							s.Send(buffer, recv, SocketFlags.None);

						filereader.Close();
					}
					else
					{
						//Streamreader is used for text files. Unicode characters are recognized.
						StreamReader stream = new StreamReader(absolutefile);
						char[] buffer2 = new Char[8192*4];
						
						int recv;
						// At most 16384 chars are read per pass, and each is sent as 1 to 3 UTF-8
						// bytes.
						while((recv = stream.Read(buffer2, 0, 8192*2)) > 0)
							s.Send(System.Text.Encoding.UTF8.GetBytes(buffer2, 0, recv));
						
						stream.Close();
						stream.Dispose();
					}
					s.Shutdown(SocketShutdown.Both);
					s.Close();
					return true;
				}
				else
				{
					s.Shutdown(SocketShutdown.Both);
					s.Close();
					return false;
				}
			} catch(Exception) {
				if(filereader != null) filereader.Close();
				s.Close();
				return false;
			}
		}
		
		/// <summary>
		/// Directory part of a file argument, up to its last '/' or '\'; a name without '/' lies in the current directory.
		/// </summary>
		private string DirectoryOfFile(string file) {
			if(file.IndexOf("/") < 0)
				file = currentDirectory + "/" + file;
			// Both separators are accepted. Examples: "/pub/a.txt" gives "/pub"; "a.txt" at "/"
			// gives "//a.txt", then "/"; "/a.txt" gives "".
			return file.Substring(0, file.LastIndexOfAny(new char[] {'/', '\\'}));
		}

		private bool AllowAccessToDirectory(string directory) {
			// Any ".." after the first character refuses the path.
			if(directory.LastIndexOf("..") >= 1) 
				return false;
			string absolutedirectory = directory;
			if(clientAuthenticationToken.RestrictHomeDirectory) { // limit access to home directory
				if(absolutedirectory.Length < clientAuthenticationToken.HomeDirectory.Length)
					return false;
				// With home "/home/a", both "/home/a" and "/home/a/x" pass, while "/home/ab" fails
				// the check below.
				string directorycheck = absolutedirectory.Substring(0, clientAuthenticationToken.HomeDirectory.Length);
				if(directorycheck != clientAuthenticationToken.HomeDirectory) // can only access home directory
					return false;
				if(absolutedirectory.Length > directorycheck.Length && !directorycheck.EndsWith("/") && absolutedirectory[directorycheck.Length] != '/') // nor a sibling whose name starts with it
					return false;
			}
			return true;
		}

		private bool ChangeDirectory(string absoluteDirectory) {
			// An empty path, as produced by CDUP or ".." from a first-level directory, means root.
			if(absoluteDirectory.Length == 0) absoluteDirectory = "/";
			if(!AllowAccessToDirectory(absoluteDirectory))
				return false;
			try {
				DirectoryInfo directory = null;
				if(!clientAuthenticationToken.boolisMACClient)
				{
					directory = new DirectoryInfo(absoluteDirectory.Replace("/", "\\"));
				}
				else
				{
					directory = new DirectoryInfo("/");
				}
				if(directory.Exists) {
					currentDirectory = absoluteDirectory;
					return true;
				} else
					return false;
			}
			catch(Exception)
			{ return false; }
		}

		private bool ChangeDirectoryCwd(string directory) {
			if(directory.LastIndexOf("..") >= 1) 
				return false;

			string absolutedirectory;

			// parse the results
			if(directory.Length == 1 && directory[0] == '/')
			{
				if(clientAuthenticationToken.RestrictHomeDirectory)
					absolutedirectory = clientAuthenticationToken.HomeDirectory;
				else
					absolutedirectory = "/";
			}
			else if(directory.IndexOf("/") >= 0)
			{
				// check for ending / and get it out
				if(directory[directory.Length - 1] == '/' && directory.Length > 1)
				{
					directory = directory.Substring(0, directory.Length - 1);
				}

				absolutedirectory = directory;	// simple, get absolute directory
			}
			else if(directory.Length >= 2 && directory[0] == '.' && directory[1] == '.' && currentDirectory.Length > 1)
			{
				// take off last part of the absolute directory.  Find last '/' and get rid of it
				absolutedirectory = currentDirectory.Substring(0, currentDirectory.LastIndexOf("/"));
			}
			else
			{
				absolutedirectory = currentDirectory;
				absolutedirectory += "/" + directory;
			}

			// ".." from "/pub" leaves "", which means root.
			if(absolutedirectory.Length == 0) absolutedirectory = "/";

			// The assembled path is checked again, so no ".." survives in currentDirectory.
			if(absolutedirectory.IndexOf("..") >= 0)
				return false;

			if(!AllowAccessToDirectory(absolutedirectory))
				return false;
			try {
			// Joining at root produces "//pub"; this collapses it to "/pub".
			if(absolutedirectory.IndexOf("//") >= 0) 
				absolutedirectory = absolutedirectory.Replace("//", "/");
			DirectoryInfo newdirectory = new DirectoryInfo(absolutedirectory.Replace("/", "\\"));
			if(newdirectory.Exists) {
				currentDirectory = absolutedirectory;
				return true;
			} else
				return false;
			}
			catch(Exception)
			{ return false; }
		}

		private void ListDirectory(string hostname, int port, string directory) {
			// DateTimeFormat -> "Jan dd HH:mm"
			DirectoryInfo di = new DirectoryInfo(directory);

			// setup socket
			Socket s = GetClientConnection();

			string dirlist;
			// Unix "ls -l" style lines with fixed permissions and owner. Directories show size 0,
			// and creation time is used as the timestamp.
			foreach(DirectoryInfo d in di.GetDirectories()) { // send directories first
				string dformat = d.CreationTime.ToString("MMM dd HH:mm");
				dirlist = "drwxrwxrwx 2 nobody nobody 0 " + dformat + " " + d.Name + "\r\n";
				s.Send(Encoding.Default.GetBytes(dirlist));
			}
			foreach(FileInfo f in di.GetFiles()) { // file permissions not implemented, defaults to 'rwxrwxrwx'
				string dformat = f.CreationTime.ToString("MMM dd HH:mm");
				dirlist = "-rwxrwxrwx 1 nobody nobody " + f.Length + " " + dformat + " " + f.Name + "\r\n";
				s.Send(Encoding.Default.GetBytes(dirlist));
			}
			s.Shutdown(SocketShutdown.Both);
			s.Close();
		}

		private string FileSize(string hostname, int port, string directory) {
			FileInfo fi = new FileInfo(directory);
			string inSize = fi.Length.ToString();
			return inSize;
		}

		/// <summary>
		/// Gets a socket connection... should be called before sending or receiving files.
		/// </summary>
		private Socket GetClientConnection() {
			if(passive)
			{
				// Blocks until the client connects. In passive mode 150 is sent after the accept;
				// in active mode it is sent before connecting.
				Socket s = passiveSocket.AcceptSocket();
				WriteControl("150 Data connection accepted.");
				// The same passive listener serves each transfer until the next PASV.
				return s;
			}

			WriteControl("150 Opening data connection.");
			Socket activeSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Active mode is IPv4 only and uses the address and port from the last PORT.
			activeSocket.Connect(new IPEndPoint(IPAddress.Parse(clientIP), clientPort));
			return activeSocket;
		}

		/// <summary>
		/// Gets Connection String for use w/ PASV FTP command.
		/// </summary>
		/// <param name="ip">IP Address to pass.</param>
		/// <param name="port">Port to pass.</param>
		/// <returns>(IP_1,IP_2,IP_3,IP_4,PORT_1,PORT_2) where IP and PORT are decimal number representations</returns>
		private string GetPasvConnectionString(string ip, int port) {
			// IE: 127,0,0,1,195,149 -> 127.0.0.1 port: 50069
			string PasvCon = ip.Replace('.', ',');
			PasvCon += ",";

			// The port is padded to 16 binary digits and split into high and low bytes: 50069 =
			// 195*256 + 149, giving "195,149".
			string transform = Convert.ToString(port, 2);
			int len = transform.Length;
			for(int i = 0; i < 16 - len; i++) 
				transform = "0" + transform;

			string PORT_2 = transform.Substring(transform.Length - 8);
			string PORT_1 = transform.Substring(0, transform.Length - 8);

			PasvCon += Convert.ToInt32(PORT_1, 2).ToString();
			PasvCon += ",";
			PasvCon += Convert.ToInt32(PORT_2, 2).ToString();
			return PasvCon;
		}

		/// <summary>
		/// Gets current type and converts it into a string for the Server Response. 
		/// </summary>
		private string GetDataType() {
			if(type == FtpType.Ascii)
				return "ASCII";
			else if(type == FtpType.Binary)
				return "BINARY";
			else if(type == FtpType.Image)
				return "IMAGE";

			return "BINARY";
		}

		/// <summary>
		/// Parses IP from Third Command used in File Transfers (PORT).
		/// </summary>
		/// <param name="s">Third Command.</param>
		private string PortParseIP(string s) {
			// sample: PORT 127,0,0,1,195,149 -> 127.0.0.1 port: 50069
			string ip = "";
			int count = 0;
			for(int i = 0; i < s.Length; i++) {
				if(s[i] == '.')
					count++;
				if(count == 4)
					return ip;
				ip += s[i];
			}
			return ip;
		}

		/// <summary>
		/// Parses PORT # from Third Command used in File Transfers (PORT).
		/// </summary>
		/// <param name="s">Third Command.</param>
		private int PortParsePort(string s) {
			// sample: PORT 127,0,0,1,195,149 -> 127.0.0.1 port: 50069
			string portstr = "";
			int count = 0;
			int i;
			for(i = 0; i < s.Length; i++) {
				if(s[i] == '.')
					count++;
				if(count >= 4)
					portstr += s[i];
			}
			// Collects from the fourth '.' onward, ".195.149". The leading dot is dropped, and
			// each part is padded to 8 bits and joined: 195*256 + 149 = 50069. Each part is
			// assumed to be 0 to 255.
			portstr = portstr.Substring(1, portstr.Length - 1);
			string port_1 = Convert.ToString(int.Parse(portstr.Substring(0, portstr.IndexOf("."))), 2);
			int len = port_1.Length;
			for(i = 0; i < 8 - len; i++)
				port_1 = "0" + port_1;
			string port_2 = Convert.ToString(int.Parse(portstr.Substring(portstr.IndexOf(".") + 1, portstr.Length - portstr.IndexOf(".") - 1)), 2);
			len = port_2.Length;
			for(i = 0; i < 8 - len; i++)
				port_2 = "0" + port_2;
			string port = port_1 + port_2;
			return Convert.ToInt32(port, 2);
		}

		/// <summary>
		/// Reads Control Port Responses
		/// </summary>
		/// <returns>Response returned by client</returns>
		private string ReadControl() {
			string raw = "";
			// Input is read in 64-byte chunks until one contains '\n'. The whole buffer is
			// decoded, including zero padding.
			byte[] buff = new byte[64];
			try {
				while(client.Connected) {
					if(client.GetStream().CanRead) {
						if (client.GetStream().Read(buff, 0, buff.Length) < 0) 
							return "";

						raw = Encoding.UTF8.GetString(buff);
						while(raw.IndexOf('\n') < 0 && raw[0] != 0) {
							buff = new byte[64];
							if(client.GetStream().Read(buff, 0, buff.Length) == 0) // the client closed in mid-line
								return "";
							raw += Encoding.UTF8.GetString(buff);
						}
						// A read of zero bytes leaves the buffer zero-filled; "" is returned so
						// the session loop ends.
						if(raw.Length == buff.Length && raw[0] == 0)
							return "";

						// Text after the first '\n' is dropped. Trim then removes the '\r'.
						raw = raw.Substring(0, raw.IndexOf('\n'));
						raw = raw.Trim();
					
						// Commands are logged per user only after login.
						if(logOutput != null && clientAuthenticationToken != null) {
							logOutput.WriteLogOutput(clientAuthenticationToken.Username, raw);
							logOutput.Flush();
						}
						return raw;
					} else
						return "";
				}
				return "";
			}
			catch(ObjectDisposedException)
			{
				QuitAndKillThread(false);
				return "";
			}
			catch(IOException)
			{
				QuitAndKillThread(false);
				return "";
			}
			catch(Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// Writes to control port.  All responses for client are sent with this function.
		/// </summary>
		/// <param name="s">Response to be sent.</param>
		private void WriteControl(string s) 
		{
			try 
			{
				if(logOutput != null && clientAuthenticationToken != null) 
				{
					logOutput.WriteLogOutput(clientAuthenticationToken.Username, s);
					logOutput.Flush();
				}
				s += "\r\n";
				if(client.GetStream().CanWrite) 
				{
					// ASCII encodes one byte per char, so s.Length equals the byte count.
					// Non-ASCII chars are sent as '?'.
					client.GetStream().Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
				}
				else
				{
					logOutput.WriteLine("WriteControl unable to write to socket");
				}
			}
			catch(ObjectDisposedException)
			{
				// Any write failure ends the session.
				QuitAndKillThread(false);
			}
			catch(IOException)
			{
				QuitAndKillThread(false);
			}
			catch(SocketException)
			{
				QuitAndKillThread(false);
			}
			catch(Exception)
			{ // do nothing
			}
		}
	}
}
