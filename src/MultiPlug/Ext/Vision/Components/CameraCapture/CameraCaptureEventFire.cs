/*
 * Relays each payload passed to FireEvent to the Update listeners. It keeps no last value, so
 * CachedValue always returns null.
 */
using MultiPlug.Base.Exchange;

namespace MultiPlug.Ext.Vision.Components.CameraCapture
{
    public class CameraCaptureEventFire : EventableBase
    {
        public override event MPEventHandler Update;

        public override Payload CachedValue()
        {
            return null;
        }

        public void FireEvent(Payload e)
        {
            Update?.Invoke(e);
        }
    }

}
