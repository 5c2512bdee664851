// Stand-in for the host program's exchange types: the members the plug-in calls, plus the
// read-back of a payload that the host example needs. The real host is not part of this project.
namespace MultiPlug.Base.Exchange
{
    public delegate void MPEventHandler(Payload thePayload);

    public abstract class EventConsumer
    {
        public abstract void OnEvent(Payload thePayload);
    }

    public abstract class EventableBase
    {
        public abstract event MPEventHandler Update;

        public abstract Payload CachedValue();
    }

    public class Event
    {
        public string Guid { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public EventableBase Object { get; set; }
    }

    public class Subscription
    {
        public string Guid { get; set; }
        public EventConsumer EventConsumer { get; set; }
    }

    public class Pair
    {
        public Pair(string theKey, string theValue)
        {
            Key = theKey;
            Value = theValue;
        }

        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    public class Payload
    {
        public Payload(string theEventId, Pair[] thePairs)
        {
            Id = theEventId;
            Pairs = thePairs;
        }

        public string Id { get; private set; }
        public Pair[] Pairs { get; private set; }
    }
}
