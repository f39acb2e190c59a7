using System;
using System.Text;
using System.Windows.Forms;

namespace LightFTPServer
{
    class clsGlobal
    {
		/// <summary>
		/// Returns the characters in reverse order, e.g. "abc" gives "cba".
		/// </summary>
		private static string Reverse2(string x)
		{
			char[] Array = new char[x.Length];
			
			for (int i = x.Length-1,j=0; i>=0 ; i--,j++) {
				Array [j] = x[i];
			}
			return new string(Array);
		}
        /// <summary>
        /// function to decrypt a string
        /// </summary>
        /// <param name="encryptedString">string to decrypt</param>
        /// <returns>the decrypted string, or an empty string on failure</returns>
        /// <remarks>Points to remember: This is base64 encyption in reverse. </remarks>
        public static string DecryptFile(string encryptedString)
        {
			try
			{
				System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
				string enc1 = "";
				byte[] dec1 = System.Convert.FromBase64String(encryptedString);
				enc1 = enc.GetString(dec1).Trim();
				enc1 = Reverse2(enc1);
				
				dec1 = System.Convert.FromBase64String(enc1);
				enc1 = enc.GetString(dec1).Trim();
				enc1 = Reverse2(enc1);

				dec1 = System.Convert.FromBase64String(enc1);
				enc1 = enc.GetString(dec1).Trim();
				
				return enc1;
			}
			catch (Exception X)
			{
				X.ToString();
				return "";
			}
        }



        /// <summary>
        /// A Windows path beside the executable; configFileNameMAc is an absolute root path.
        /// </summary>
        public static string configFileName = Application.StartupPath + "\\login.xml";
        public static string configFileNameMAc = "/login.xml";
    }

}
