/*
 * Runs a polling loop against a storage queue that waits longer while the queue stays empty and
 * shortens its wait again once messages arrive. Clicking the button reads the floor and ceiling
 * seconds and the gradual-decrease option, then starts a background thread. On each pass the
 * thread either dequeues and deletes one message or doubles its wait and sleeps, and then may add
 * a new message itself. The loop keeps going until the window's Closed event sets a flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAzure.StorageClient;
using System.Threading;
using System.Diagnostics;

namespace QueueBrowser
{
    /// <summary>
    /// Interaction logic for BackoffPolling.xaml
    /// </summary>
    public partial class BackoffPolling : Window
    {

        /// <summary>
        /// Static, so every BackoffPolling window shares it, and each new window's constructor
        /// assigns it again.
        /// </summary>
        private static CloudQueueClient Qsvc;
        private CloudQueue q;
        int intervalFloor;
        int intervalCeiling;
        bool useGradualDecrease;
        /// <summary>
        /// Written by the Closed handler on the UI thread and read by the polling thread, so
        /// volatile makes the loop see the change.
        /// </summary>
        volatile bool closed;

        public BackoffPolling()
        {
            InitializeComponent();
            Qsvc = CloudStorageAccount.Parse(Properties.Settings.Default.DataConnectionString).CreateCloudQueueClient();
            Closed += (sender, e) => closed = true;
        }

        private void PossiblyGenerateMessage()
        {
            // generate 1 in 3 roughly
            Random r = new Random();
            // The upper bound of Next is exclusive, so outcome is 1, 2 or 3 and a message is added
            // when it is 1.
            int outcome = r.Next(1, 4);
            if (outcome == 1)
                q.AddMessage(new CloudQueueMessage("*****"));
            Debug.WriteLine(string.Format("Chance: '{0} of 3'", outcome));
        }

        private void btnCreateQueue_Click(object sender, RoutedEventArgs e)
        {
            // Every window uses this one fixed queue name.
            q = Qsvc.GetQueueReference("backoffpolling");
            q.CreateIfNotExist();

            // Convert.ToInt32 throws on text that isn't a number.
            intervalFloor = Convert.ToInt32(txtIntervalFloor.Text);
            intervalCeiling = Convert.ToInt32(txtIntervalCeiling.Text);
            // Captured by the thread's lambda and changed only there, so it carries the current
            // wait from one pass to the next.
            int intervalCurrent = intervalFloor;
            useGradualDecrease = chkUseGradualDecrease.IsChecked.Value;

            // The loop runs on a background thread, so the window stays responsive, and ends once
            // the window is closed.
            btnCreateQueue.IsEnabled = false;
            new Thread(() =>
            {
                while (!closed)
                {
                    // A null result means no message was visible, which sends the loop to the
                    // back-off branch.
                    CloudQueueMessage msg = q.GetMessage();
                    if (msg != null)
                    {
                        string msgVal = msg.AsString;
                        Trace.TraceInformation(string.Format("Dequeued '{0}'", msgVal));
                        q.DeleteMessage(msg);
                        Trace.TraceInformation(string.Format("Deleted '{0}'", msgVal));
                        if (useGradualDecrease)
                        {
                            // With floor 1 and a current wait of 16, successive messages halve the
                            // wait to 8, 4, 2 and then 1, after which it stays at the floor.
                            if (intervalCurrent > intervalFloor)
                                intervalCurrent = intervalCurrent / 2;
                            else
                                intervalCurrent = intervalFloor;
                        }
                        else
                        {
                            intervalCurrent = intervalFloor;
                        }
                        Trace.TraceInformation(string.Format("Interval '{0}'", intervalCurrent));
                    }
                    else
                    {
                        // Doubling happens before the sleep and stops at the ceiling; a floor of 0
                        // grows to 1 first.
                        if (intervalCurrent < intervalCeiling)
                            intervalCurrent = Math.Min(Math.Max(intervalCurrent * 2, 1), intervalCeiling);
                        Trace.TraceInformation(string.Format("Interval '{0}'", intervalCurrent));
                        // The interval is in seconds and Sleep takes milliseconds. With floor 1
                        // and ceiling 16, empty polls sleep 2, 4, 8, 16 and then 16 again.
                        Thread.Sleep(intervalCurrent * 1000);
                    }
                    // Runs on every pass, after a delete or after a sleep, so the loop keeps
                    // feeding its own queue.
                    PossiblyGenerateMessage();
                }
            }) { IsBackground = true }.Start();
        }

	}
}
