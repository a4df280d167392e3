/*
 * Keeps a static table of public keys, each an OID string plus modulus and exponent byte arrays,
 * and selects one by key size, which is derived from modulus length.
 */
using System;
using System.Linq;

namespace Evritra.Server.Honolulu.Common {
    [Serializable]
    public class FoDPublicKey {
        public static FoDPublicKey[] FodPublicKeys = new FoDPublicKey[]{
            new FoDPublicKey(
                              "1.2.840.113549.1.1.1",
                              // Placeholder: 3072-bit RSA modulus
                              new byte[384],
                              new byte[]{1,0,1}
                ),
        };
        private string _oid;
        public string OID{
            get => _oid;
        }

        private byte[] _modulus;
        public byte[] Modulus{
            get => _modulus;
        }
        /// <summary>
        /// Counts every modulus byte, leading zeros included, so a 384-byte array reports 3072
        /// bits.
        /// </summary>
        public int NumberOfBits { get => _modulus.Length * 8; }
        
        private byte[] _exponent;
        public byte[] Exponent{
            get => _exponent;
        }

        public FoDPublicKey(string oid ,byte[] mod,byte[] exp){
            _oid = oid;
            _modulus = mod;
            _exponent = exp; 
        }

        /// <summary>
        /// Returns the first entry whose size equals nrBits, or null if none matches; Find(2048)
        /// returns null against this table.
        /// </summary>
        public static FoDPublicKey Find(int nrBits) {
            return FodPublicKeys.FirstOrDefault(x => x.NumberOfBits == nrBits);
        }
    }
}
