/*
 * Checks product activation on a Mac by scanning fixed shared folders, validating activation files
 * locally and against a web service, and recording the result in a small byte-inverted cache file.
 * checkActivations drives everything: it reads any existing .zed cache and decides from its stored
 * timestamp whether to skip, delete or refresh it. Then, when a connection test passes, it runs
 * CheckLocal and CheckOnline over each activation file and writes a new cache. CheckLocal stores
 * the owner ID and serial in static fields that CheckOnline reads next, so the two must run in
 * that order.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.Net;

namespace Shared
{
    public static class SharedFunctions
    {
        /// <summary>
        /// Local-time ticks of the most recent cache write; stays -1 until checkActivations writes
        /// one.
        /// </summary>
        private static long lastSuccessfulCheck = -1;

        /// <summary>
        /// Owner ID and serial from the file CheckLocal parsed most recently; CheckOnline sends
        /// whatever is here.
        /// </summary>
        private static string oID;
        private static string serial;

        /// <summary>
        /// Returns a transformed hardware address of the first Ethernet or Wi-Fi adapter whose Id
        /// is "en0", or "NoMac" when no adapter matches.
        /// </summary>
        private static string getMac()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in nics)
            {
                // Only look at adpaters that are ethernet or wireless.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    // Redundant check to see that the adapter is "en0" on a mac.
                    if (adapter.Id == "en0")
                    {
                        PhysicalAddress address = adapter.GetPhysicalAddress();
                        string macString = BitConverter.ToString(address.GetAddressBytes());
                        string toRet = string.Empty;
                        foreach (char ch in macString)
                        {
                            // Each character except '-' and '9' is shifted up one code point, '9'
                            // becomes '-', and '-' is kept, so "0A-9F" becomes "1B--G".
                            if (ch != '-' && (ch + 1) != ':')
                            {
                                toRet += (char)(((int)ch) + 1);

                            }
                            else if ((ch + 1) == ':')
                            {
                                toRet += '-';
                            }
                            else
                            {
                                toRet += ch;
                            }
                        }
                        return toRet;
                    }
                }
            }
            return "NoMac";
        }

        /// <summary>
        /// Folders searched in order; a missing folder is skipped. The cache path is the folder
        /// plus "." plus a name, so each entry must end with a separator.
        /// </summary>
        private static string[] actLocsMac = new string[] {
            "/Library/Application Support/Cynoren/",
            "/Users/Shared/Cynoren/"
        };

        /// <summary>
        /// Extensions of the activation files checked in each folder.
        /// </summary>
        private static string[] actExtensions = new string[] {
            "ded",
            "bek"
        };

        /// <summary>
        /// Computed once when the class is first used, so adapter changes afterwards are not seen.
        /// </summary>
        private static string macAdd = getMac();

        public static void checkActivations()
        {
            foreach (String k in actLocsMac)
            {

                // Check if the directory specified exists and if so
                if (Directory.Exists(k))
                {
                    // Create a random string
                    String ran = RandomString(8);
                    // The random name is also the first field of the cache content, which is how a
                    // later run matches a cache file to its name.
                    String toWrite = ran + ":";
                    DateTime localDate = DateTime.Now;
                    // Only the Ticks of this span is used, carrying local time.
                    TimeSpan tt = new TimeSpan(localDate.Ticks);
                    // Only the first .zed file found is examined.
                    string[] zedFiles = Directory.GetFiles(k, "*.zed");
                    // If we find a Zed file in that directory check it against the computer ID
                    if (zedFiles.Length > 0)
                    {
                        // Read the .zed file
                        Byte[] bytes = File.ReadAllBytes(zedFiles[0]);
                        // Decode it to check the computer ID
                        string fileContents = EncryptDecrypt(bytes);
                        string[] fileSplits = fileContents.Split(':');
                        string filename = System.IO.Path.GetFileNameWithoutExtension(new FileInfo(zedFiles[0]).Name);
                        // The cache is written as '.' + NAME + '.zed', so stripping the extension
                        // leaves ".NAME", which must equal '.' plus the first field; a mismatch
                        // deletes the file.
                        string compare = "." + fileSplits[0];
                        if (compare == filename)
                        {
                            // Compare when we last checked for a file.
                            if (fileSplits[1] != string.Empty)
                            {
                                // The stored value is whole seconds, turned back into ticks so
                                // both sides are local DateTimes; sub-second precision is lost.
                                long lastCheck = (long.Parse(fileSplits[1])) * TimeSpan.TicksPerSecond;
                                TimeSpan timeSinceLastCheck = new DateTime(tt.Ticks) - new DateTime(lastCheck);

                                // If the last check was more than a day
                                if (timeSinceLastCheck.TotalDays >= 1)
                                {
                                    if (CheckInternetConnection() || timeSinceLastCheck.TotalDays >= 30) {
                                        // Delete the .zed file
                                        File.Delete(zedFiles[0]);
                                    }
                                } else {
                                    // Skips writing a new cache for this folder.
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Delete the .zed file
                            File.Delete(zedFiles[0]);
                        }
                    }

                    // Content becomes NAME:SECONDS: followed by each accepted activation file
                    // name, each with a trailing '|'.
                    toWrite = toWrite + (tt.Ticks/TimeSpan.TicksPerSecond)+ ":";

                    if (CheckInternetConnection())
                    {
                        // See if we can find an activtion file in that directory

                        foreach (string z in actExtensions)
                        {
                            string[] aFiles = Directory.GetFiles(k, "*." + z);
                            // If we find one check if it is a valid activation file
                            if (aFiles.Length > 0)
                            {
                                foreach (string t in aFiles)
                                {
                                    // The && keeps the order: CheckLocal fills oID and serial
                                    // before CheckOnline sends them, and a missing file never
                                    // reaches the web request.
                                    if (CheckLocal(t) && CheckOnline())
                                    {
                                        string filename = System.IO.Path.GetFileNameWithoutExtension(new FileInfo(t).Name);
                                        toWrite = toWrite + filename + "|";
                                    }
                                }
                            }
                        }
                        // Write the activation file
                        Byte[] toEncrypt = EncryptDecryptBytes(toWrite);
                        // The written bytes are the UTF-8 text with every byte inverted, the form
                        // EncryptDecrypt reads back.
                        string writeTo = k + "." + ran + ".zed";
                        File.WriteAllBytes(writeTo, toEncrypt);
                        lastSuccessfulCheck = tt.Ticks;
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Returns true once the file exists and parses, after storing its first two '|' fields in
        /// oID and serial; it returns false only when the file is absent.
        /// </summary>
        private static bool CheckLocal(string fileLoc)
        {
            string fileToCheck = fileLoc;
            // Allow a non encrypted file as well as an encrypted one
            if (File.Exists(fileToCheck))
            {
                string fileContents = File.ReadAllText(fileToCheck);
                // Plain files are recognised by containing '-' or '|'; anything else is inverted
                // byte by byte first. The text must then hold at least one '|', because the second
                // field is read directly.
                if(!fileContents.Contains("-") && !fileContents.Contains("|")) {
                    Byte[] bytes = File.ReadAllBytes(fileToCheck);
                    fileContents = EncryptDecrypt(bytes);
                }
                string[] strSplits = fileContents.Split('|');
                oID = strSplits[0];
                serial = strSplits[1];
                return true;
            }
            return false;
        }

        private static bool CheckOnline()
        {
            // The endpoint comes from ACTIVATION_URL when set, else a built-in default; the three
            // values are appended unescaped as query parameters pm, po and px.
            string uriString = Environment.GetEnvironmentVariable("ACTIVATION_URL") ?? @"http://activation.example/vauth.html";
            uriString += "?pm=" + macAdd;
            uriString += "&po=" + oID;
            uriString += "&px=" + serial;
            WebRequest webRequest = WebRequest.Create(uriString);
            Stream respStream = webRequest.GetResponse().GetResponseStream();
            String responseText;
            using (StreamReader sr = new StreamReader(respStream))
            {
                responseText = sr.ReadToEnd();
            }
            // Any response body containing the substring ACTIVE counts as activated.
            if (responseText.Contains("ACTIVE"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inverts each byte in place as 255 minus its value and returns the same array; applying
        /// it twice restores the input, e.g. 0x41 becomes 0xBE and back.
        /// </summary>
        private static byte[] EncryptDecryptBytes(byte[] fileBytes)
        {
            for (int i = 0; i < fileBytes.Length; i++)
            {
                fileBytes[i] = (byte)(255 - fileBytes[i]);
            }
            return fileBytes;
        }

        private static byte[] EncryptDecryptBytes(string toEnc)
        {
            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toEnc);
            return EncryptDecryptBytes(bytes);
        }

        /// <summary>
        /// Same inversion, also overwriting the caller's array, followed by UTF-8 decoding.
        /// </summary>
        private static string EncryptDecrypt(byte[] fileBytes)
        {
            // Invert the bytes to recreate the origional data
            for (int i = 0; i < fileBytes.Length; i++)
            {
                fileBytes[i] = (byte)(255 - fileBytes[i]);
            }
            //Convert to a string
            string fileContents = System.Text.Encoding.UTF8.GetString(fileBytes);
            return fileContents;
        }

        private static string EncryptDecrypt(string toEnc)
        {
            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(toEnc);
            return EncryptDecrypt(bytes);
        }

        /// <summary>
        /// Seeded from the current tick count cast to int, so only its low 32 bits matter.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);

        private static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            for (int i = 0; i < size; i++)
            {
                // 26 * NextDouble() + 65 floors to 65..90, the letters 'A' to 'Z'; e.g. 0.5 gives
                // 78, 'N'.
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns true if a stream to CONNECTION_CHECK_URL, or a default site, opens; the body is
        /// never read, and any exception, not only a network failure, yields false.
        /// </summary>
        public static bool CheckInternetConnection()
        {
            try {
                using (var client = new WebClient())
                using (var stream = client.OpenRead(Environment.GetEnvironmentVariable("CONNECTION_CHECK_URL") ?? "http://www.google.com"))
                {
                    return true;
                }
            } catch {
                return false;
            }
        }
    }
}
