namespace Torritix.Obviria.Verification
{
    /// <summary>
    /// The hash algorithms VerificationProvider can check.
    /// </summary>
    public enum HashType
    {
        Md5,
        Sha256
    }
}
