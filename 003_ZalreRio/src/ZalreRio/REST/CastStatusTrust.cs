using System.Text;

namespace ZalreRio.REST
{
    /// <summary>How a body-signed SAC route reads the bytes the Shell signed: the body's UTF-8 bytes as sent.</summary>
    public static class CastStatusTrust
    {
        public static byte[] SignedBodyBytes(string body) => Encoding.UTF8.GetBytes(body ?? string.Empty);
    }
}
