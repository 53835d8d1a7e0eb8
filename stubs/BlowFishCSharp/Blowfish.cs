// Stand-in for the outside BlowFishCSharp library, which is not served: only the members the
// code calls. The cipher hands on to BouncyCastle's BlowfishEngine. The code's scrambled keys
// are not decoded: UnScrambleKey and ScrambleKey return the key unchanged.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowFishCSharp
{
    public class Blowfish
    {
        private readonly BlowfishEngine engine = new BlowfishEngine();
        private readonly BlowfishEngine decipher = new BlowfishEngine();

        public Blowfish(byte[] key)
        {
            engine.Init(true, new KeyParameter(key));
            decipher.Init(false, new KeyParameter(key));
        }

        /// <summary>Enciphers the whole 8-byte blocks of data in place (ECB).</summary>
        public void Encipher(byte[] data, int length)
        {
            for (int i = 0; i + 8 <= length; i += 8)
                engine.ProcessBlock(data, i, data, i);
        }

        /// <summary>Deciphers the whole 8-byte blocks of data in place (ECB).</summary>
        public void Decipher(byte[] data, int length)
        {
            for (int i = 0; i + 8 <= length; i += 8)
                decipher.ProcessBlock(data, i, data, i);
        }

        public static string UnScrambleKey(string key)
        {
            return key;
        }

        public static string ScrambleKey(string key)
        {
            return key;
        }
    }
}
