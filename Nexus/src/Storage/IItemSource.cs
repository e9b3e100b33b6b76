/*
 * Enumerable source whose typed GetEnumerator hides the non-generic one.
 */
using System.Collections;
using System.Collections.Generic;

namespace Nexus.Storage
{
	internal interface IItemSource<T> : IEnumerable
	{
		new IEnumerator<T> GetEnumerator();
	}
}
