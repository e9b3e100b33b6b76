namespace Nexus.Storage
{
	internal interface ISourceProvider
	{
	}
}
