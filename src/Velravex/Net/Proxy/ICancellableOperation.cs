/*
 * Contract for an operation in progress that a caller can stop through Cancel.
 */
namespace Velravex.Net.Proxy
{
	public interface ICancellableOperation
	{
		void Cancel();
	}
}
