using Nexus.Storage;

namespace Nexus.Storage
{
	internal interface IItemSource<T> : ISourceProvider
	{
		ITypedSource<T> GetEnumerator();
	}
}
