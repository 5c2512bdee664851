/*
 * Takes one frame from an Emgu CV camera each time a subscribed event arrives. It writes the frame
 * as a quality-100 JPEG into the manager's capture folder and raises its own event, carrying the
 * image's URL. UpdateProperties applies a settings model: it reopens the camera when the index
 * changes or the last open failed, replaces the placeholder Id "-1", and reconciles subscriptions
 * by Guid. A one-minute timer deletes captures older than two minutes. OnEvent and that sweep
 * serialise on a shared lock, and Shutdown sets a flag that both of them check.
 */
using System;
using MultiPlug.Base.Exchange;
using System.Runtime.Serialization;
using System.Timers;
using Emgu.CV;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using MultiPlug.Ext.Vision.Models.CameraCapture;
using System.Linq;

namespace MultiPlug.Ext.Vision.Components.CameraCapture
{
    public class CameraCaptureComponent : EventConsumer
    {
        /// <summary>
        /// Static, so the capture and sweep work of every component instance serialises on this one
        /// lock, not only work within a single instance.
        /// </summary>
        static readonly object m_ThreadLock = new object();
        private readonly CameraCaptureEventFire m_Eventable;

        private string m_ErrorFilePath = "";
        /// <summary>
        /// Files written by OnEvent that are waiting to be deleted. The list is read and replaced
        /// only while m_ThreadLock is held.
        /// </summary>
        private List<CameraCaptures> m_Captures = new List<CameraCaptures>(); 
        private Timer m_DeleteCaptureTimer = new Timer();

        private ImageCodecInfo m_CodecInfo;
        private EncoderParameters m_EncoderParameters;

        /// <summary>
        /// Opened by a field initialiser before Properties exists. An exception here comes out of
        /// the constructor rather than being caught as in UpdateProperties.
        /// </summary>
        private Capture m_Capture = new Capture();
        /// <summary>
        /// Set only by Shutdown and never cleared.
        /// </summary>
        private bool m_ShutdownFlag;

        public event EventHandler EventsUpdated;
        public event EventHandler SubscriptionsUpdated;

        public int CameraIndex { get { return Properties.Index; } }
        public string Guid { get { return Properties.Event.Guid; } }
        
        public Event Event { get { return Properties.Event; } }
        public List<Subscription> Subscriptions { get { return Properties.Subscriptions; } }

        [DataMember]
        public CameraCaptureProperties Properties { get; private set; }

        public CameraCaptureComponent(string theGuid)
        {
            m_ErrorFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.txt");

            m_Eventable = new CameraCaptureEventFire();

            // The Id "-1" is a placeholder that the first UpdateProperties call replaces with a
            // new Guid. Event.Object is the fire helper, so payloads sent through FireEvent go to
            // this event's listeners.
            Properties = new CameraCaptureProperties
            {
                Guid = theGuid,
                Event = new Event
                {
                    Guid = theGuid,
                    Id = "-1",
                    Description = "Camera capture",
                    Object = m_Eventable
                },
                Subscriptions = new List<Subscription>(),
                Index = 0
            };

            m_DeleteCaptureTimer.Elapsed += DeleteOldCaptures;
            // 60000 ms is one minute. With AutoReset, Elapsed fires on a pool thread every minute
            // from construction until Shutdown disables the timer.
            m_DeleteCaptureTimer.Interval = 60000;
            m_DeleteCaptureTimer.AutoReset = true;
            m_DeleteCaptureTimer.Enabled = true;
            
            m_CodecInfo = GetCodecInfo(ImageFormat.Jpeg);
            m_EncoderParameters = new EncoderParameters(1);
            // The codec and quality setting are built once and reused for every frame. 100 is the
            // highest JPEG quality value.
            m_EncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 100L);
        }
        
        public void UpdateProperties(CameraCaptureProperties theModel)
        {
            // The flags gather changes, so each event is raised at most once and only after every
            // change has been applied.
            bool bFireEventsUpdatedEvent = false;
            bool bFireSubscriptionsUpdatedEvent = false;

            // If the camera fails to open, the index is left unchanged and the camera becomes
            // null, so OnEvent skips every trigger. A later update, with any index, tries the
            // open again. The camera being replaced is released first.
            if (theModel.Index != Properties.Index || m_Capture == null)
            {
                try
                {
                    lock (m_ThreadLock)
                    {
                        // Disposing under the lock keeps a running QueryFrame in OnEvent from
                        // losing its camera partway through.
                        m_Capture?.Dispose();
                    }
                    m_Capture = new Capture(theModel.Index);
                    // The index is stored only after the open succeeds, so a failed open keeps the
                    // old index.
                    Properties.Index = theModel.Index;
                }
                catch
                {
                    m_Capture = null;
                }
            }

            if (theModel.Event != null)
            {
                // A change to the description alone raises no event. Only an Id change marks
                // EventsUpdated.
                if (theModel.Event.Description != Properties.Event.Description)
                {
                    Properties.Event.Description = theModel.Event.Description;
                }

                if (theModel.Event.Id != Properties.Event.Id)
                {
                    Properties.Event.Id = theModel.Event.Id;
                    bFireEventsUpdatedEvent = true;
                }
            }

            // Example: on a new component, a model with a null Event leaves the Id at "-1". It
            // then receives a fresh Guid here, and EventsUpdated fires.
            if (Properties.Event.Id == "-1")
            {
                Properties.Event.Id = System.Guid.NewGuid().ToString();
                bFireEventsUpdatedEvent = true;
            }

            // Subscriptions are matched by Guid, and a null list leaves them as they are. The query
            // is lazy and is enumerated by Count and by Except, both before the list is replaced.
            IEnumerable<Subscription> subscriptionsToDelete = Properties.Subscriptions.Where(e => theModel.Subscriptions != null && theModel.Subscriptions.Find(ne => ne.Guid == e.Guid) == null);

            if (subscriptionsToDelete.Count() > 0)
            {
                bFireSubscriptionsUpdatedEvent = true;
            }

            Properties.Subscriptions = Properties.Subscriptions.Except(subscriptionsToDelete).ToList();

            if (theModel.Subscriptions != null)
            {
                // Evaluated against the already pruned list, so a model subscription whose Guid
                // matches a kept one keeps the existing object, and the model's copy is dropped.
                // The query runs again for Count, the loop and AddRange. The Guids given out in
                // the loop are new, so the last run still yields the same objects.
                IEnumerable<Subscription> newSubscriptions = theModel.Subscriptions.Where(e => Properties.Subscriptions.Find( ne => ne.Guid == e.Guid) == null);

                if (newSubscriptions.Count() > 0)
                {
                    bFireSubscriptionsUpdatedEvent = true;
                }

                foreach (Subscription subscription in newSubscriptions)
                {
                    // Any Guid the caller supplied on a subscription that matched nothing is
                    // replaced, and the subscription is bound to this component.
                    subscription.Guid = System.Guid.NewGuid().ToString();
                    subscription.EventConsumer = this;
                }

                Properties.Subscriptions.AddRange(newSubscriptions);
            }

            if (bFireEventsUpdatedEvent && EventsUpdated != null)
            {
                EventsUpdated(this, EventArgs.Empty);
            }

            if (bFireSubscriptionsUpdatedEvent && SubscriptionsUpdated != null)
            {
                SubscriptionsUpdated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disabling the timer stops any further sweeps. The flag makes OnEvent and any sweep
        /// already running stop early.
        /// </summary>
        public void Shutdown()
        {
            m_DeleteCaptureTimer.Enabled = false;
            m_ShutdownFlag = true;
        }

        private void DeleteOldCaptures(object source, ElapsedEventArgs e)
        {
            lock (m_ThreadLock)
            {
                List<CameraCaptures> Deleted = new List<CameraCaptures>();

                m_Captures.ForEach(c =>
                {
                    // Returning leaves only this lambda call. The remaining items are skipped one
                    // by one, and items already marked still leave the list below.
                    if (m_ShutdownFlag)
                    {
                        return;
                    }

                    // Example: a file stored at 10:00:00 is deleted by the first sweep after
                    // 10:02:00. With a one-minute timer, a file therefore lives for about two to
                    // three minutes.
                    if ( DateTime.Now > c.TimeStamp.AddMinutes(2) )
                    {
                        if (File.Exists(c.FilePath))
                        {
                            File.Delete(c.FilePath);
                        }
                        
                        Deleted.Add(c);
                    }
                }
                );

                // Removes the swept entries, including any whose file had already gone, by
                // building a new list while the lock is still held.
                m_Captures = m_Captures.Except(Deleted).ToList();
            }
        }
        
        public override void OnEvent(Payload e)
        {
            //Don't attempt to take a picture if it should be shutting down or the capture is invalid
            if (m_ShutdownFlag || m_Capture == null)
            {
                return;
            }

            lock (m_ThreadLock)
            {
                try
                {
                    // Capture an image
                    string sFileName = System.Guid.NewGuid().ToString() + ".jpg";

                    // A null frame means nothing was read. No file is created and no event fires.
                    using (Mat frame = m_Capture.QueryFrame())
                    {
                        if (frame != null)
                        {
                            using (MemoryStream dataStream = new MemoryStream())
                            {
                                // The file name comes from a new Guid, so captures never overwrite
                                // each other. The same name is also used in the URL.
                                string sFilePath = Path.Combine(Manager.Instance.CaptureFolder, sFileName);
                                using (FileStream fs = new FileStream(sFilePath, FileMode.Create, FileAccess.ReadWrite))
                                {
                                    // A file is queued for the sweep as soon as it is created,
                                    // so one whose bytes fail to be written is swept too.
                                    m_Captures.Add(new CameraCaptures
                                    {
                                        FilePath = sFilePath,
                                        TimeStamp = DateTime.Now
                                    }
                                    );

                                    Bitmap bmp = frame.Bitmap;
                                    bmp.Save(dataStream, m_CodecInfo, m_EncoderParameters);
                                        
                                    bmp.Dispose();

                                    // The image is encoded into memory first and then written to
                                    // the file in one call.
                                    byte[] bytes = dataStream.ToArray();

                                    fs.Write(bytes, 0, bytes.Length);
                                }
                            }

                            Pair[] p = { new Pair("url", "/assets/vision/images/" + sFileName) };

                            if (!m_ShutdownFlag)
                            {
                                // The payload is tagged with the current Event.Id, which is the
                                // value UpdateProperties set, and it carries a single "url" pair.
                                m_Eventable.FireEvent(new Payload(Event.Id, p));
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Every failure is logged and swallowed, so an exception never reaches the
                    // caller that raised the event. The lock is still released.
                    WriteException(ex);
                }
            }
        }

        private void WriteException(Exception ex)
        {
            // Each entry holds the message, the stack trace and the local time. It is appended to
            // error.txt in the application base directory, then echoed to the console.
            string s = "Message :" + ex.Message + "<br/>" + Environment.NewLine +
                       "StackTrace :" + ex.StackTrace + 
                       Environment.NewLine + "Date :" + DateTime.Now.ToString();
            
            using (StreamWriter w = new StreamWriter(m_ErrorFilePath, true))
            {
                w.WriteLine(s);
                w.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------" + Environment.NewLine);    
            }

            Console.WriteLine("Vision Error: "+ s);
        }

        /// <summary>
        /// Scans the installed decoders for one whose FormatID equals the format's Guid, and
        /// returns null if none matches.
        /// </summary>
        private ImageCodecInfo GetCodecInfo(ImageFormat format)
        {
            // Get decoders
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            // Find the correct image codec
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            
            return null;
        }
    }
}
