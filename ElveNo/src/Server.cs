/*
 * Plain data holder for a server entry: Adresa, Denumire and TipServer.
 */
namespace Nexus;

internal class Server
{
    public string Adresa { get; set; }
    public string Denumire { get; set; }
    public TipServer TipServer { get; set; }
}
