using System;
using System.Security.Cryptography;
using System.Text;

namespace DalraZoManager
{
   class Encryption
   {
      /// <summary>
      /// Turns the stored password back into plain text. The stored text is the Base64 of
      /// ProtectedData.Protect(UTF-8 bytes, null, DataProtectionScope.LocalMachine). No stored text,
      /// as for the built-in accounts, gives no password.
      /// </summary>
      public static String Decrypt(String encrypted)
      {
         if(encrypted == null)
         {
            return null;
         }
         byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
         return Encoding.UTF8.GetString(bytes);
      }
   }
}
