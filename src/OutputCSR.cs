namespace VelriDor
{
    /// <summary>
    /// A generated certificate request and its private key, both in PEM.
    /// </summary>
    public class OutputCSR
    {
        public string CSRPem { get; set; }

        public string PrivateKeyPem { get; set; }
    }
}
