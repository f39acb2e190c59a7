using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LightFTPServerLogInterface;


namespace LightFTPServer 
{
   class Listener {
      protected TcpListener serverListener;
      protected int port;								// current port running a server on
		 static int listenCounter = 0;				// incoming connection counter
      private ArrayList clients;
		public static ArrayList strIPAddress = null;
      public static IPAddress myCurrentActiveIP= IPAddress.Parse("192.168.100.31");
      private LogOutput logOutput;

      public Listener(int port, LogOutput logAssembly) 
      {			
         this.port = port;
         logOutput = logAssembly;
         clients = new ArrayList();
         loadMyIP();
      }

      private void loadMyIP()
      {
      }

      /// <summary>
      /// Starts the server loop.
      /// </summary>
      public void StartListen() 
      {
         try 
         {
				strIPAddress = new ArrayList();
            // Listens on all IPv4 interfaces. myCurrentActiveIP affects only the greeting and
            // passive mode.
            serverListener = new TcpListener(IPAddress.Parse("0.0.0.0"), port);
            
            serverListener.Start();
            logOutput.WriteLine("Light FTP starting on port " + port);

            while (true) 
            {	// start infinite server loop to accept connections
               TcpClient client = serverListener.AcceptTcpClient();
               Console.WriteLine("Connection accepted.");
               loadMyIP();
               FTPServerControl cc = new FTPServerControl(client, logOutput);
               // Each connection runs on its own thread, and all threads share the one logOutput
               // instance.
               Thread t = new Thread(new ThreadStart(cc.StartProcessing));
               t.Start();
               clients.Add(t);
            }
         } 
         catch(SocketException) 
         {
            // A SocketException from starting or accepting ends the process with exit code 1.
            logOutput.WriteLine("Unable to attach to socket, it is currently in use");
			   Environment.Exit(1);
         }
         catch(Exception)
         { // null pointer and sockets have already been thrown
            if (listenCounter > 4)
            {
               logOutput.WriteLine("Unable to listen to incomming connections, trying again...");
               System.Threading.Thread.Sleep(5000);
               StartListen();
            }
            else
            {
               logOutput.WriteLine("Unable to listen. Stopping.");
            }
         }
      }

      [STAThread]
      static void Main(string[] args) 
      {
         LogOutput logOutput = null;
         // With libraryname empty the console logger is used. A path would load the first type
         // implementing LogOutput from that assembly, falling back to ConsoleLog on failure or
         // when none is found.
         string libraryname = "";
         if(args.Length == 0)
         {
            // The first IPv4 address of the host is used. If there is none, the field keeps its
            // initial value.
            IPHostEntry Host = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress[] IpAddr = Host.AddressList; 
            	for(int i=0; i<IpAddr.Length; i++) 
            	{ 
            		if(IpAddr[i].AddressFamily == AddressFamily.InterNetwork) 
            		{ 
            			myCurrentActiveIP = IpAddr[i]; 
            			break;
            		} 
            	}
         }
         else
         {
            myCurrentActiveIP = IPAddress.Parse(args[0]);
         }

         if(libraryname != null && libraryname.Length > 0)
         {
            try
            {
               Assembly asmLogLib = Assembly.LoadFrom(libraryname);
               Type[] atypes = asmLogLib.GetTypes();
               foreach(Type type in atypes)
               {
                  if(type.GetInterface("LightFTPServerLogInterface.LogOutput") != null)
                  {
                     logOutput = (LogOutput)Activator.CreateInstance(type);
                     break;
                  }
               }
               if(logOutput == null)
                  logOutput = new ConsoleLog();
            }
            catch(Exception)
            {
               logOutput = new ConsoleLog();
            }
         }
         else
            logOutput = new ConsoleLog();
         // The control connection listens on port 9954.
         Listener l = new Listener(9954, logOutput);
         l.StartListen();
      }    
   }
}
