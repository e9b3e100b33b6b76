namespace Nexus.Storage
{
	internal interface ITypedSource<T>
	{
	}
}
