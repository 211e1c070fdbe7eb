/*
 * Static helpers for three jobs: DES encryption of a string to Base64, creation of the two
 * per-user folders defined in Constance, and escaping of path separators for CSS. Each folder
 * helper returns its folder path, ending in a separator, or null when creation fails with an
 * IOException. Logger calls createApplicationFolder on every write.
 */
namespace BatteryTester_BT1100
{
    using System.IO;
    using System;
    using System.Text;
    using System.Security.Cryptography;

    class Functions
    {
        /// <summary>
        /// Read once at type initialisation and used as both the DES key and the IV. DES needs
        /// exactly eight bytes for each, so ENCRYPT_KEY must be eight ASCII characters. Later
        /// changes to ENCRYPT_KEY are not seen here.
        /// </summary>
        private static byte[] bytesEncryptKey = Encoding.ASCII.GetBytes(Constance.ENCRYPT_KEY);

        public static string Encrypt(string originalString)
        {
            // Empty input is rejected as well as null, and both cases throw ArgumentNullException.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException("The string which needs to be encrypted can not be null.");
            }

            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                cryptoProvider.CreateEncryptor(bytesEncryptKey, bytesEncryptKey), CryptoStreamMode.Write);

            // Convert the passed string to a byte array
            StreamWriter writer = new StreamWriter(cryptoStream);
            writer.Write(originalString);
            writer.Flush();
            // FlushFinalBlock pads the data and writes the last block; without it the final
            // partial block would be missing from memoryStream. The stream's Length bounds the
            // Base64 output, because GetBuffer can return spare capacity. For example, 5 ASCII
            // characters become one padded 8-byte block, which Base64 turns into 12 characters.
            cryptoStream.FlushFinalBlock();
            writer.Flush();

            // Return the encrypted byte array as a string
            return Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
        }

        public static string createAppCopyFolder()
        {
            try
            {
                if (Directory.Exists(Constance.BATTERYTESTER_COPY_SAVE_FOLDER))
                {
                    return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
                }

                DirectoryInfo folderInfo = Directory.CreateDirectory(Constance.BATTERYTESTER_COPY_SAVE_FOLDER);
                // Attributes are set to Directory alone, so this folder stays visible. An existing
                // folder is returned untouched.
                folderInfo.Attributes = FileAttributes.Directory;

                return Constance.BATTERYTESTER_COPY_SAVE_FOLDER;
            }
            catch (IOException ex)
            {
                // Only IOException is caught here; other exceptions from directory creation reach
                // the caller.
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_COPY_SAVE_FOLDER + "reason = " + ex.Message);

                return null;
            }
        }

        public static string createApplicationFolder()
        {
            try
            {
                if (Directory.Exists(Constance.BATTERYTESTER_SAVE_FOLDER))
                {
                    return Constance.BATTERYTESTER_SAVE_FOLDER;
                }

                DirectoryInfo folderInfo = Directory.CreateDirectory(Constance.BATTERYTESTER_SAVE_FOLDER);
                // The Hidden attribute is set only when this method creates the folder.
                folderInfo.Attributes = FileAttributes.Hidden | FileAttributes.Directory;

                return Constance.BATTERYTESTER_SAVE_FOLDER;
            }
            catch (IOException ex)
            {
                Console.WriteLine("BatteryTester | Functions | createApplicationFolder | create folder faile, folder name = " + Constance.BATTERYTESTER_SAVE_FOLDER + "reason = " + ex.Message);

                return null;
            }
        }

        ///<summary>
        /// Escape some special character ack to HTML css.
        ///</summary>
        public static string EscapeToCssUrl(string sInput)
        {
            // Null yields an empty string. Backslashes are doubled first, so the ones produced for
            // slashes are not doubled again: C:\img/a.png becomes C:\\img\\a.png.
            if (null == sInput)
                return string.Empty;

            sInput = sInput.Replace("\\", "\\\\");
            sInput = sInput.Replace("/", "\\\\");

            return sInput;
        }
    }
}
