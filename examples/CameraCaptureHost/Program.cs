using System;
using System.Collections.Generic;
using MultiPlug.Base.Exchange;
using MultiPlug.Ext.Vision;
using MultiPlug.Ext.Vision.Components.CameraCapture;
using MultiPlug.Ext.Vision.Models.CameraCapture;

namespace CameraCaptureHost
{
    /// <summary>
    /// Does the host program's part: creates the component, configures it, hands each line read
    /// from standard input to its subscriptions as a trigger and prints the url of each capture.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first call into the plug-in attaches its assembly loader, so it comes before the
            // method that creates the component.
            Console.WriteLine("Capture folder: " + Manager.Instance.CaptureFolder);

            Run(args.Length > 0 ? int.Parse(args[0]) : 0);
        }

        static void Run(int theCameraIndex)
        {
            CameraCaptureComponent component = new CameraCaptureComponent(Guid.NewGuid().ToString());

            component.UpdateProperties(new CameraCaptureProperties
            {
                Index = theCameraIndex,
                Subscriptions = new List<Subscription> { new Subscription() }
            });

            Console.WriteLine("Event id: " + component.Event.Id);

            component.Event.Object.Update += thePayload =>
            {
                foreach (Pair pair in thePayload.Pairs)
                {
                    if (pair.Key == "url")
                    {
                        Console.WriteLine(pair.Value);
                    }
                }
            };

            // Each line is one trigger, handed to every subscription's consumer.
            while (Console.ReadLine() != null)
            {
                foreach (Subscription subscription in component.Subscriptions)
                {
                    subscription.EventConsumer.OnEvent(new Payload("console", new Pair[0]));
                }
            }

            component.Shutdown();
        }
    }
}
