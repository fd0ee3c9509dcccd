// Stand-in for the Windows Firewall COM interop (NetFwTypeLib), which this machine does not have.
// The program names the namespace and calls nothing in it.
namespace NetFwTypeLib
{
}
