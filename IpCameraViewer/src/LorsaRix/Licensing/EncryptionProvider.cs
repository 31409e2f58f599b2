/*
 * Names five cipher algorithms that can be selected for licensing encryption.
 */
namespace LorsaRix.Licensing
{
    internal enum EncryptionProvider
    {
        DES,
        RC2,
        Rijndael,
        TripleDES,
        RC4
    }
}
