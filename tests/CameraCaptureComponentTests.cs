/*
 * Drives a capture component through its public calls and checks the frames it saves and the
 * payloads it sends. Create gives each component one subscription and appends every payload sent
 * on its event to m_Sent. Trigger then calls that subscription's consumer as the host would. xUnit
 * makes a new instance for each test, so each test rebuilds the camera folders in the constructor
 * and starts with an empty m_Sent. The sweep and the capture ages are reached by reflection on the
 * private DeleteOldCaptures and m_Captures, so renaming those fails only when the tests run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using MultiPlug.Base.Exchange;
using MultiPlug.Ext.Vision;
using MultiPlug.Ext.Vision.Components.CameraCapture;
using MultiPlug.Ext.Vision.Models.CameraCapture;
using Xunit;

namespace MultiPlug.Ext.Vision.Tests
{
    /// <summary>
    /// Drives the component as the host does. Camera N is the folder camera N of the test's base
    /// directory: 0 has no frame, 1 has two frames, 2 has a file that is not an image.
    /// </summary>
    public class CameraCaptureComponentTests
    {
        /// <summary>
        /// Capture looks for its camera&lt;N&gt; folders under this same directory, so the folders
        /// made here are the cameras a component opens.
        /// </summary>
        static readonly string m_BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private readonly List<Payload> m_Sent = new List<Payload>();

        public CameraCaptureComponentTests()
        {
            // The first call into the plug-in attaches its loader, before any test creates a component.
            Assert.True(Directory.Exists(Manager.Instance.CaptureFolder));

            Directory.CreateDirectory(Path.Combine(m_BaseDirectory, "camera0"));
            // The two frames differ in size, and Capture reads them in ordinal name order (a.png,
            // then b.png), so a saved frame's size shows which one was taken.
            MakeFrame(1, "a.png", 40, 30);
            MakeFrame(1, "b.png", 20, 10);
            Directory.CreateDirectory(Path.Combine(m_BaseDirectory, "camera2"));
            // The .png extension gets this file past Capture's extension filter, and decoding it
            // then throws.
            File.WriteAllText(Path.Combine(m_BaseDirectory, "camera2", "bad.png"), "not an image");
        }

        /// <summary>
        /// Writes a blank PNG of the given size; only its dimensions are checked later.
        /// </summary>
        static void MakeFrame(int theCamera, string theName, int theWidth, int theHeight)
        {
            string folder = Path.Combine(m_BaseDirectory, "camera" + theCamera);
            Directory.CreateDirectory(folder);
            using (Bitmap bmp = new Bitmap(theWidth, theHeight))
            {
                bmp.Save(Path.Combine(folder, theName), ImageFormat.Png);
            }
        }

        private CameraCaptureComponent Create(int theCamera)
        {
            CameraCaptureComponent component = new CameraCaptureComponent(Guid.NewGuid().ToString());
            component.UpdateProperties(new CameraCaptureProperties
            {
                Index = theCamera,
                Subscriptions = new List<Subscription> { new Subscription() }
            });
            // This handler is attached after UpdateProperties, which the tests treat as the point
            // where Event becomes available.
            component.Event.Object.Update += thePayload => m_Sent.Add(thePayload);
            return component;
        }

        static void Trigger(CameraCaptureComponent theComponent)
        {
            // UpdateProperties makes the component each subscription's consumer (asserted at 375),
            // so this amounts to calling component.OnEvent.
            theComponent.Subscriptions[0].EventConsumer.OnEvent(new Payload("trigger", new Pair[0]));
        }

        static string SavedFile(Payload thePayload)
        {
            // Single fails unless the payload holds exactly one url pair.
            Pair url = thePayload.Pairs.Single(p => p.Key == "url");
            Assert.StartsWith("/assets/vision/images/", url.Value);
            // Only the file name is taken from the url and joined to the capture folder to find
            // the saved file on disk.
            return Path.Combine(Manager.Instance.CaptureFolder, Path.GetFileName(url.Value));
        }

        [Fact]
        public void EachTriggerSavesTheNextFrameAsJpegAndSendsItsUrl()
        {
            CameraCaptureComponent component = Create(1);

            Trigger(component);
            Trigger(component);

            Assert.Equal(2, m_Sent.Count);
            // Payloads carry the component's event id, not the id "trigger" passed in.
            Assert.All(m_Sent, p => Assert.Equal(component.Event.Id, p.Id));
            Size[] sizes = m_Sent.Select(p => SavedFile(p)).Select(f =>
            {
                Assert.EndsWith(".jpg", f);
                using (Image image = Image.FromFile(f))
                {
                    // RawFormat checks that the content is JPEG, not just the extension.
                    Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                    return image.Size;
                }
            }).ToArray();
            // The first trigger saved a.png (40x30) and the second b.png (20x10).
            Assert.Equal(new[] { new Size(40, 30), new Size(20, 10) }, sizes);
        }

        [Fact]
        public void EmguCVIsLoadedFromTheEmbeddedResource()
        {
            Trigger(Create(1));

            Assert.Single(m_Sent);
            // Emgu.CV must be loaded without a Emgu.CV.dll file in the base directory, and exactly
            // one assembly of that name may be loaded.
            Assert.False(File.Exists(Path.Combine(m_BaseDirectory, "Emgu.CV.dll")));
            Assembly emgu = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Emgu.CV");
            Assert.Equal("", emgu.Location);
        }

        [Fact]
        public void UpdatePropertiesSetsTheEventIdAddsAndRemovesSubscriptionsAndKeepsAWorkingIndex()
        {
            CameraCaptureComponent component = new CameraCaptureComponent(Guid.NewGuid().ToString());
            int eventsUpdated = 0;
            int subscriptionsUpdated = 0;
            component.EventsUpdated += (s, e) => eventsUpdated++;
            component.SubscriptionsUpdated += (s, e) => subscriptionsUpdated++;

            Subscription subscription = new Subscription { Guid = "callers" };
            component.UpdateProperties(new CameraCaptureProperties { Index = 1, Subscriptions = new List<Subscription> { subscription } });

            Assert.True(Guid.TryParse(component.Event.Id, out _));
            Assert.Equal(1, eventsUpdated);
            Assert.Equal(1, component.CameraIndex);
            Assert.Same(subscription, Assert.Single(component.Subscriptions));
            // The component gives the subscription a Guid of its own in place of the caller's.
            Assert.NotEqual("callers", subscription.Guid);
            Assert.Same(component, subscription.EventConsumer);
            Assert.Equal(1, subscriptionsUpdated);

            // The same subscription again, or no list at all, changes nothing; an empty list removes it.
            string eventId = component.Event.Id;
            component.UpdateProperties(new CameraCaptureProperties { Index = 1, Subscriptions = new List<Subscription> { subscription } });
            component.UpdateProperties(new CameraCaptureProperties { Index = 1 });
            Assert.Same(subscription, Assert.Single(component.Subscriptions));
            Assert.Equal(1, subscriptionsUpdated);
            component.UpdateProperties(new CameraCaptureProperties { Index = 1, Subscriptions = new List<Subscription>() });
            Assert.Empty(component.Subscriptions);
            Assert.Equal(2, subscriptionsUpdated);
            Assert.Equal(eventId, component.Event.Id);
            Assert.Equal(1, eventsUpdated);

            // A camera that can't open keeps the index, and triggers give nothing.
            component.UpdateProperties(new CameraCaptureProperties { Index = 9, Subscriptions = new List<Subscription>() });
            // Index 9 has no folder, so opening it throws in Capture and the component keeps index
            // 1.
            Assert.Equal(1, component.CameraIndex);
            component.Event.Object.Update += thePayload => m_Sent.Add(thePayload);
            component.OnEvent(new Payload("trigger", new Pair[0]));
            Assert.Empty(m_Sent);

            // The kept index again opens its camera.
            component.UpdateProperties(new CameraCaptureProperties { Index = 1, Subscriptions = new List<Subscription>() });
            component.OnEvent(new Payload("trigger", new Pair[0]));
            Assert.Single(m_Sent);
        }

        [Fact]
        public void AFrameThatIsNotAnImageSendsNothingAndWritesErrorFile()
        {
            string errorFile = Path.Combine(m_BaseDirectory, "error.txt");
            // Deleting first makes sure the file read below was written by this test.
            File.Delete(errorFile);

            Trigger(Create(2));

            Assert.Empty(m_Sent);
            // Only the "Message :" marker is checked, not the exception text.
            Assert.Contains("Message :", File.ReadAllText(errorFile));
        }

        static void Sweep(CameraCaptureComponent theComponent)
        {
            // DeleteOldCaptures is called with two null arguments, bypassing any schedule.
            typeof(CameraCaptureComponent).GetMethod("DeleteOldCaptures", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(theComponent, new object[] { null, null });
        }

        static void AgeCaptures(CameraCaptureComponent theComponent)
        {
            var captures = (List<CameraCaptures>)typeof(CameraCaptureComponent)
                .GetField("m_Captures", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(theComponent);
            // Sets every recorded capture's time 2.1 minutes back, just past the two-minute limit
            // the sweep test names.
            captures.ForEach(c => c.TimeStamp = DateTime.Now.AddMinutes(-2.1));
        }

        [Fact]
        public void SweepDeletesCapturesOlderThanTwoMinutesOnly()
        {
            CameraCaptureComponent component = Create(1);
            Trigger(component);
            // Only the first capture exists at this point, so only it is aged.
            AgeCaptures(component);
            Trigger(component);

            Sweep(component);

            Assert.False(File.Exists(SavedFile(m_Sent[0])));
            // The second capture, still new, must survive the sweep.
            Assert.True(File.Exists(SavedFile(m_Sent[1])));
        }

        [Fact]
        public void AfterShutdownTriggersSendNothingAndTheSweepDeletesNothing()
        {
            CameraCaptureComponent component = Create(1);
            Trigger(component);
            AgeCaptures(component);

            component.Shutdown();
            // This trigger comes after Shutdown and must send nothing.
            Trigger(component);
            Sweep(component);

            Assert.Single(m_Sent);
            // The aged capture from before Shutdown is still on disk after the sweep.
            Assert.True(File.Exists(SavedFile(m_Sent[0])));
        }
    }
}
