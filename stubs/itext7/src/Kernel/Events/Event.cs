// Stand-in for the itext7 package (not served here): an event with its type name.
namespace iText.Kernel.Events
{
    public class Event
    {
        private readonly string _type;

        internal Event(string type)
        {
            _type = type;
        }

        public string GetEventType()
        {
            return _type;
        }
    }
}
