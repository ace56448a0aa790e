namespace VelriDor
{
    /// <summary>
    /// The details entered for a new certificate request.
    /// </summary>
    public class InputCSR
    {
        public string CommonName { get; set; }

        // Subject Alternative Names, comma-separated or one per line
        public string Subject { get; set; }

        public string Organization { get; set; }

        public string Department { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string Email { get; set; }

        // two-letter country code
        public string Country { get; set; }

        public int KeySize { get; set; }
    }
}
