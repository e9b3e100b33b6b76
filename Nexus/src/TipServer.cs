namespace Nexus
{
    /// <summary>
    /// Tipurile de server din setari.ini
    /// </summary>
    enum TipServer
    {
        Principal,
        Optional,
        ServConta
    }
}
