/*
 * Carries the settings that UpdateProperties applies to a capture component: its Guid, event,
 * subscription list and camera index.
 */
using System.Collections.Generic;
using MultiPlug.Base.Exchange;

namespace MultiPlug.Ext.Vision.Models.CameraCapture
{
    public class CameraCaptureProperties
    {
        public string Guid { get; set; }
        public Event Event { get; set; }
        public List<Subscription> Subscriptions { get; set; }
        public int Index { get; set; }
    }
}
