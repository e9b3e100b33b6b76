/*
 * Three server kinds, Principal, Optional and ServConta, valued 0 to 2.
 */
namespace Nexus.Classes;

internal enum TipServer
{
    Principal,
    Optional,
    ServConta
}
