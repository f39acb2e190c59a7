using System;
using System.IO;
using System.Security.Cryptography;

namespace LightFTPServer
{
   public class Authentication
   {
      private const string AuthenticatedUserName = "<USERNAME>";
		private const string AuthenticatedPassword = "<PASSWORD>";
      private string username;
      private string homeDirectory;
      private bool restrictHome;
      public bool boolisMACClient;

      /// <summary>
      /// Instances are created only through Authenticate.
      /// </summary>
      private Authentication(string username, string homedirectory, bool restrictHome)
      {
         // This flag reflects the server's own runtime platform, not anything the client sends.
         if(Environment.OSVersion.Platform.ToString() == "Unix")
            boolisMACClient = true;
         this.username = username;
         homeDirectory = homedirectory;
         this.restrictHome = restrictHome;
      }
      /// <summary>
      /// Gets Home Directory.
      /// </summary>
      public string HomeDirectory
      {
         get { return homeDirectory; }
      }

      /// <summary>
      /// Gets Username for Matched Key.
      /// </summary>
      public string Username
      {
         get { return username; }
      }

      /// <summary>
      /// Gets Configuration on allowing access above Home Directory.
      /// </summary>
      public bool RestrictHomeDirectory
      {
         get { return restrictHome; }
      }

      /// <summary>
      /// Checks clientid and passkey against server records.
      /// </summary>
      /// <param name="username"></param>
      /// <param name="password"></param>
      public static Authentication Authenticate(string username, string password)
      {
         // Null characters are stripped from both values before comparing, so a login sent with
         // embedded "\0" bytes matches the same credentials.
         username = username.Replace("\0", "");
         password = password.Replace("\0", "");

         if (AuthenticatedUserName == username && AuthenticatedPassword == password)
         {
            // Every successful login gets home "/" with restriction off, so path checks for these
            // sessions apply only their ".." rule.
            Authentication userauth = new Authentication(username, "/", false);
            return userauth;
         }
         return null;
      }
   }
}
