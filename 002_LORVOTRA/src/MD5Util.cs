/*
 * Hashes text with MD5 and returns the 32-character uppercase hex digest.
 */
using System;
using System.Text;
using System.Security.Cryptography;

public class MD5Util
{
    public static string GetMD5(string text,string charset="utf-8")
    {
        using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
        {
            byte[] inputBytes;
            try
            {
                inputBytes = Encoding.GetEncoding(charset).GetBytes(text);
            }
            catch (Exception)
            {
                // An unknown charset name falls back to UTF-8 instead of failing.
                inputBytes = Encoding.UTF8.GetBytes(text);
            }
            return BitConverter.ToString(md5.ComputeHash(inputBytes)).Replace("-", "").ToUpper();
        }
    }
}
