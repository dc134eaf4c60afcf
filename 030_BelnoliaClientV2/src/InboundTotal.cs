/*
 * Exposes one real-time inbound total that can be read or replaced.
 */
namespace Belnolia.ClientV2
{
    public class InboundTotal
    {
        private InboundRealTimeTotal m_RealTime = new InboundRealTimeTotal();

        public InboundRealTimeTotal RealTime
        {
            get { return m_RealTime; }
            set { m_RealTime = value; }
        }
    }
}
