// Stand-in for the itext7 package (not served here): a handler for document events.
namespace iText.Kernel.Events
{
    public interface IEventHandler
    {
        void HandleEvent(Event @event);
    }
}
