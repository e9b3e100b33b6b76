namespace Nexus
{
    /// <summary>
    /// Descrie un server configurat pentru app
    /// </summary>
    class Server
    {
        /// <summary>
        /// Adresa IP a serverului:port
        /// </summary>
        public string Adresa { get; set; }

        /// <summary>
        /// Numele Serverului
        /// </summary>
        public string Denumire { get; set; }

        /// <summary>
        /// Tipul de server
        /// </summary>
        public TipServer TipServer { get; set; }

    }
}
