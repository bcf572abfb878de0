/*
 * Browses the storage queues of the configured account. BindQueueList fills the queue list.
 * Selecting a queue sets the shared field q, and then BindMessageList peeks its messages and shows
 * their count. GetMessage dequeues one message into currentMsg, and DeleteMessage removes it using
 * that object. Every queue action needs a selected q, and a delete needs a message taken by
 * GetMessage first. Further buttons manage queues and metadata and open the polling demo window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAzure.StorageClient;

namespace QueueBrowser
{
	/// <summary>
	/// Interaction logic for Main.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private CloudQueueClient Qsvc;
		/// <summary>
		/// Holds the sequence returned by ListQueues, which is bound straight to the list box.
		/// </summary>
		private IEnumerable<CloudQueue> qList;
		private CloudQueue q;
		private IEnumerable<CloudQueueMessage> mList;
		/// <summary>
		/// The message last taken by GetMessage. Only this object, with its pop receipt, is used
		/// for a delete.
		/// </summary>
		private CloudQueueMessage currentMsg;

		public MainWindow()
		{
			InitializeComponent();
			Qsvc = CloudStorageAccount.Parse(Properties.Settings.Default.DataConnectionString).CreateCloudQueueClient();
		}

		private void btnListQueues_Click(object sender, RoutedEventArgs e)
		{
			BindQueueList();
		}

		private void BindQueueList()
		{
			qList = Qsvc.ListQueues();
			queueListbox.ItemsSource = qList;
			queueListbox.DisplayMemberPath = "Name";
			// Setting the index raises SelectionChanged, which assigns q and binds that queue's
			// messages.
			if (queueListbox.SelectedItem == null)
				queueListbox.SelectedIndex = 0;
		}

		private void btnCreateMessage_Click(object sender, RoutedEventArgs e)
		{
			// Built before the null check, so when no queue is selected it is simply dropped.
			CloudQueueMessage message = new CloudQueueMessage(txtNewMessageText.Text);
			try
			{
				if (q != null)
				{
					q.AddMessage(message);
					BindMessageList();
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void ListMessages_Click(object sender, RoutedEventArgs e)
		{
			if (q != null)
				BindMessageList();
		}

		private void BindMessageList()
		{
			lblQueueName.Content = "Queue Name: " + q.Name;
			UpdateMessageCount();
			q.RetrieveApproximateMessageCount();
			// When the count is null the > 0 comparison is false, so the else branch clears the
			// list.
			if (q.ApproximateMessageCount > 0 && q.ApproximateMessageCount != null)
			{
				// Peeking reads messages without hiding them, so the listed messages stay
				// available to other readers.
				mList = q.PeekMessages(q.ApproximateMessageCount.Value);
				messagesListbox.ItemsSource = mList;
				messagesListbox.DisplayMemberPath = "Id";
			}
			else
			{
				messagesListbox.ItemsSource = null;
			}
		}

		private void MessagePeak_Click(object sender, RoutedEventArgs e)
		{
			CloudQueueMessage message = (CloudQueueMessage)messagesListbox.SelectedItem;
			if (message != null)
				MessageBox.Show(message.AsString);
		}

		private void DeleteMessage_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (q != null && currentMsg != null)
				{
					q.DeleteMessage(currentMsg);
					// Cleared so the labels show "empty" and a second click does nothing.
					currentMsg = null;
					BindCurrentMessage();
					BindMessageList();
				}
			}
			catch (Exception ex)
			{
				// Shows the inner exception when one exists, so the storage error is visible
				// before the exception is thrown again.
				MessageBox.Show((ex.InnerException ?? ex).ToString());
				throw ex;
			}
		}

		private void GetMessage_Click(object sender, RoutedEventArgs e)
		{
			if (q != null)
			{
				// The dequeued message is hidden from other readers for a while. Its pop receipt
				// is shown and is needed to delete it.
				currentMsg = q.GetMessage();
				BindCurrentMessage();
				BindMessageList();
			}
		}

		private void BindCurrentMessage()
		{

			if (currentMsg == null)
			{
				lblId.Content = "Id: empty";
				lblContents.Content = "Contents: empty";
				lblPop.Content = "Pop: empty";
			}
			else
			{
				lblId.Content = "Id: " + currentMsg.Id.ToString();
				lblContents.Content = "Contents: " + currentMsg.AsString;
				lblPop.Content = "Pop: " + currentMsg.PopReceipt;
			}

		}
		private void queueListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// After a rebind or a delete leaves nothing selected, this moves to the first item. If
			// the list is empty, SelectedItem stays null and so q becomes null.
			if ((sender as ListBox).SelectedIndex == -1)
				(sender as ListBox).SelectedIndex = 0;
			q = ((sender as ListBox).SelectedItem as CloudQueue);
			UpdateMessageCount();
			if (q != null)
				BindMessageList();
			BindCurrentMessage();
		}

		private void UpdateMessageCount()
		{
			if (q != null)
			{
				q.RetrieveApproximateMessageCount();
				if (q.ApproximateMessageCount != null)
					lblNumMsgs.Content = "count: " + q.ApproximateMessageCount.ToString();
				else
					lblNumMsgs.Content = "queue is empty.";
			}
			else
				lblNumMsgs.Content = "please select a queue.";
		}

		private void ClearQueue_Click(object sender, RoutedEventArgs e)
		{
			if (q != null)
			{
				q.Clear();
				BindMessageList();
			}
		}

		private void btnCreateQueue_Click(object sender, RoutedEventArgs e)
		{
			CloudQueue newQueue = Qsvc.GetQueueReference(txtNewQueueName.Text);
			newQueue.CreateIfNotExist();
			BindQueueList();
		}

		private void btnDeleteQueue_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The queue is cleared and then deleted. Setting q to null stops the other buttons
				// from acting on the deleted queue until a new one is selected.
				if (q != null && q.Exists())
				{
					q.Clear();
					q.Delete();
					q = null;
				}
			}
			catch (Exception)
			{
				throw;
			}
			// finally update the list
			BindQueueList();
		}

		private void btnAddProperty_Click(object sender, RoutedEventArgs e)
		{
			// SetMetadata sends the whole collection, so the stored metadata is fetched first and
			// an existing key gets the new value.
			if (q != null)
			{
				q.FetchAttributes();
				q.Metadata[txtPropertyName.Text] = txtPropertyValue.Text;
				q.SetMetadata();
			}
		}

		private void btnDisplayMetadata_Click(object sender, RoutedEventArgs e)
		{
			if (q != null)
			{
				StringBuilder sb = new StringBuilder();
				q.FetchAttributes();
				// Read after FetchAttributes, so it reflects what the service stores, shown one
				// "key : value;" line per entry.
				System.Collections.Specialized.NameValueCollection nvc = q.Metadata;
				foreach (string s in nvc.Keys)
				{
					sb.Append(string.Format("{0} : {1}; \n", s, nvc[s]));
				}
				MessageBox.Show(sb.ToString());
			}
		}

		private void button1_Click(object sender, RoutedEventArgs e)
		{
			// Each click opens another window with its own polling loop on the same queue.
			BackoffPolling demo = new BackoffPolling();
			demo.Show();
		}

	}
}
