/*
 * Defines a way to add or remove data-ready subscribers.
 */
using Masslets;
namespace Masslets.UDPServer
{
	public interface DataOutput
	{
		void AddSubscriber(MassletDataReadyEventHandler subs,bool bAdd);
	}
}
