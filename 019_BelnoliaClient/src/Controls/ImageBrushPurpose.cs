/*
 * Names image brush purposes: general, large, and running, paused or mixed inbound and outbound
 * variants.
 */
namespace Belnolia.Client.Controls
{
    public enum ImageBrushPurpose
    {
        General,
        Inbound,
        InboundRunning,
        InboundPaused,
        InboundMixed,
        Outbound,
        OutboundRunning,
        OutboundPaused,
        OutboundMixed,
        Large
    }
}
