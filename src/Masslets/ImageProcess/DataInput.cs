using Masslets;

namespace Masslets.ImageProcess
{
    /// <summary>
    /// used for helping dynamically construct data pathways.
    /// </summary>
    interface DataInput
    {
        /// <summary>
        /// Returns the callback an upstream masslet should invoke with data.
        /// </summary>
        MassletDataReadyEventHandler GetSubscriber();
    }
}
