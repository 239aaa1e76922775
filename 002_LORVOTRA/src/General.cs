/*
 * Static helpers for reading a version value from an INI file, creating TEMP and log folders on
 * demand, and encrypting strings. Encrypto and Decrypto each call InitRijndael first, which
 * rebuilds the shared Rijndael object from a passphrase so both directions get the same key and
 * IV. Text goes UTF-16 to ciphertext to Base64 and back, and any failure becomes an empty string.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Vitie5.Common;

class General
{
    /// <summary>
    /// Recreated by each InitRijndael call, so its key and IV always match the passphrase of the
    /// latest call.
    /// </summary>
    private static Rijndael rjd = null;
    //rijndael 使用用到的
    private static readonly string CrypticString = "REPLACE_WITH_YOUR_32_CHAR_SECRET";
    /// <summary>
    /// An empty path means VER.INI next to the executable; a missing file gives an empty string,
    /// otherwise the value of key in section VER is read.
    /// </summary>
    public static string GetVer(string path = "",string key="VITIE5")
    {
        if (path=="")
        {
            path = Application.StartupPath + @"\VER.INI";  // 获取INI文件路径
        }
        if (!File.Exists(path)) { return ""; }
        return NativeClass.ReadValue(path, "VER", key);
    }

    public static string GetTempPath()
    {
        string sPath = Application.StartupPath + @"\TEMP\";
        if (!Directory.Exists(sPath))
        {
            Directory.CreateDirectory(sPath);
        }
        return sPath;
    }

    public static string GetSystemLogDirectory()
    {
        string cPath = VtEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Dranodor";
        cPath = cPath + @"\VITIE5\Log\";
        if (!Directory.Exists(cPath))
        {
            Directory.CreateDirectory(cPath);
        }
        return cPath;

    }

    /// <summary>
    /// Key and IV come from the passphrase, not from the random values generated first. With the
    /// usual 32-byte key and 16-byte IV, a 10-character passphrase gives a key of those 10 bytes
    /// plus 22 spaces and an IV of those bytes plus 6 spaces; a longer one is cut to each length. A
    /// null or empty passphrase uses CrypticString.
    /// </summary>
    private static void InitRijndael(string crypticString)
    {
        try
        {
            rjd = Rijndael.Create();
            rjd.GenerateKey();
            rjd.GenerateIV();
            string crypse = string.IsNullOrEmpty(crypticString) ? CrypticString : crypticString;
            // Round-tripping through ASCII turns each non-ASCII character into '?', so the string
            // length equals its byte count in the length checks below.
            crypse = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(crypse));
            if (rjd.Key.Length <= crypse.Length)
            {
                rjd.Key = Encoding.ASCII.GetBytes(crypse.Substring(0, rjd.Key.Length));
            }
            else
            {
                rjd.Key = Encoding.ASCII.GetBytes(crypse.PadRight(rjd.Key.Length, ' '));
            }
            if (rjd.IV.Length <= crypse.Length)
            {
                rjd.IV = Encoding.ASCII.GetBytes(crypse.Substring(0, rjd.IV.Length));
            }
            else
            {
                rjd.IV = Encoding.ASCII.GetBytes(crypse.PadRight(rjd.IV.Length, ' '));
            }
        }catch { }
    }

    public static string Encrypto(string Source)
    {
        return Encrypto(Source, null);
    }
    public static string Encrypto(string Source,string crypticString)
    {
        try
        {
            InitRijndael(crypticString);
            Byte[] bIn = Encoding.Unicode.GetBytes(Source);
            ICryptoTransform encryptor = rjd.CreateEncryptor();
            byte[] bOut = encryptor.TransformFinalBlock(bIn, 0, bIn.Length);
            encryptor.Dispose();
            return Convert.ToBase64String(bOut);
        }catch
        {
            return "";
        }

    }
    /// <summary>
    /// 对字符串解密
    /// </summary>
    public static string Decrypto(string Source)
    {
        return Decrypto(Source, null);
    }
    /// <summary>
    /// 对字符串解密
    /// </summary>
    public static string Decrypto(string Source, string crypticString)
    {
        try
        {
            InitRijndael(crypticString);
            // Null or empty input is returned unchanged, after the key has been set up.
            if (string.IsNullOrEmpty(Source))
            {
                return Source;
            }
            Byte[] bIn = Convert.FromBase64String(Source);
            ICryptoTransform decryptor = rjd.CreateDecryptor();
            byte[] bOut = decryptor.TransformFinalBlock(bIn, 0, bIn.Length);
            decryptor.Dispose();
            return Encoding.Unicode.GetString(bOut);
        }catch (Exception)
        {
            return "";
        }
    }
}
