using System;

namespace TuKeyData
{
    public class CTuKeyData
    {
        // Placeholder: the trusted publishers' DER-encoded public keys, 140 bytes each, one per row.
        public static Byte[,] ValidPublicKeys = new Byte[3, 140];
    }
}
