// Stand-in for the maker's licensing library, which this program does not hold. The certificate
// password stays hidden: it can't be read here.
using System;

namespace Calbevex.BELVIZA.Licensing
{
  public static class CertificateCryptoPassword
  {
    public static string Decrypt(string encrypted)
    {
      throw new NotSupportedException("The certificate password can't be read here.");
    }
  }

  public static class CertificateCrypto
  {
    public static string getKey()
    {
      throw new NotSupportedException("The certificate password can't be read here.");
    }
  }
}
