using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalleTor.App.Base.Utility {
	/// <summary>
	/// Třída, která se využívá při výpočtech MD5 hash.
	/// </summary>
	public static class MD5Utility {

		/// <summary>
		/// Metoda, která slouží pro získání hash daného souboru.
		/// </summary>
		/// <param name="fileInfo">Informace o souboru.</param>
		/// <returns>Hash daného souboru, null pokud soubor neexistuje, nebo je fileInfo null.</returns>
		public static string GetFileHash(FileInfo fileInfo) {
            string hash = null;

            if (fileInfo != null) {
                try {
                    // Refresh drops cached file data, so Exists reflects the disk at this moment.
                    fileInfo.Refresh();

                    if (fileInfo.Exists) {
                        if (Logger.Log.IsDebugEnabled) Logger.Log.Debug("Zahajuji výpočet MD5 hash souboru: " + fileInfo.FullName);

                        FileStream fileStream = null;
                        try {
                            fileStream = fileInfo.OpenRead();
							byte[] data = MD5.Create().ComputeHash(fileStream);
							hash = ConvertByteToString(data);
                        } finally {
                            if( fileStream != null ) {
                                fileStream.Close();
                                fileStream = null;
                            }
                        }

                        if (Logger.Log.IsDebugEnabled) Logger.Log.Debug("Ukončuji výpočet MD5 hash souboru: " + fileInfo.FullName);
                    }
                } catch( Exception ex ) {
                    string description = "Chyba při výpočtu MD5 hash souboru: " + fileInfo.FullName;
                    if( Logger.Log.IsErrorEnabled ) Logger.Log.Error( description, ex );

                    // Any failure, including IO errors, is rethrown as ArgumentException with the
                    // original as inner exception, so callers must catch it.
                    throw new ArgumentException( description, ex );
                }
            }

            // Returns null when fileInfo is null or the file does not exist.
            return hash;
		}

		/// <summary>
		/// Metoda, která převede text na jeho MD5 hash.
		/// </summary>
		/// <param name="text">Text, který je třeba převést.</param>
		/// <returns>MD5 hash daného textu.</returns>
        public static string GetTextHash(string text) {
			// UTF-8 bytes make the hash of the same text independent of the machine code page.
			// Null text throws.
			byte[] buffer = Encoding.UTF8.GetBytes(text);
			byte[] hash = MD5.Create().ComputeHash(buffer);

			return ConvertByteToString(hash);
		}

		/// <summary>
		/// Metoda, která slouží pro převod pole byte dat na text.
		/// </summary>
		/// <param name="data">Pole dat.</param>
		/// <returns>Text obsahující hash data.</returns>
		public static string ConvertByteToString(byte[] data) {
			StringBuilder sb = new StringBuilder();
			
			for (int index = 0; index < data.Length; index++) {
				// Two lowercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff". An MD5 hash
				// gives 32 characters.
				sb.Append(data[index].ToString("x2"));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Metoda, která slouží pro převod hash kódu na pole byte.
		/// </summary>
		/// <param name="text">Text, který je třeba převést.</param>
		/// <returns>Pole byte hash kódu.</returns>
		public static byte[] ConvertStringToByte(string text) {
			// Null or empty text gives null, not an empty array.
			if (String.IsNullOrEmpty(text))
				return null;

			int length = text.Length;
			// Expects an even length, e.g. "0aff" gives {0x0A, 0xFF}. With an odd length the last
			// Substring throws.
			byte[] data = new byte[length / 2];

			for (int index = 0; index < length; index += 2) {
				data[index / 2] = Convert.ToByte(text.Substring(index, 2), 16);
			}

			return data;
		}
	}
}
