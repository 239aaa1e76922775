using System;
using System.Text;
using System.Security.Cryptography;

public class MD5Util
{
    public static string GetMD5(string encypStr,string charset="utf-8")
    {
        using (MD5CryptoServiceProvider m5 = new MD5CryptoServiceProvider())
        {
            byte[] inputBye;
            try
            {
                inputBye = Encoding.GetEncoding(charset).GetBytes(encypStr);
            }
            catch (Exception)
            {
                inputBye = Encoding.UTF8.GetBytes(encypStr);
            }
            return BitConverter.ToString(m5.ComputeHash(inputBye)).Replace("-", "").ToUpper();
        }
    }
}
