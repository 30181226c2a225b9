using Masslets.Masslet;
namespace Masslets.UDPServer
{
	/// <summary>
	/// Lets callers subscribe or unsubscribe without knowing the concrete component.
	/// </summary>
	public interface DataOutput
	{
		void AddSubscriber(Masslets.Masslet.Masslet.MassletDataReadyEventHandler subs,bool bAdd);
	}
}
