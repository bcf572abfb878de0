// Stand-in for the Windows Azure SDK 1.x library Microsoft.WindowsAzure.StorageClient, which no
// registry serves. It holds only the members that QueueBrowser calls, and hands each call on to the
// queue service through the package Azure.Storage.Queues.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudStorageAccount
    {
        private readonly QueueServiceClient service;

        private CloudStorageAccount(QueueServiceClient service)
        {
            this.service = service;
        }

        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(new QueueServiceClient(connectionString));
        }

        public CloudQueueClient CreateCloudQueueClient()
        {
            return new CloudQueueClient(service);
        }
    }

    public class CloudQueueClient
    {
        private readonly QueueServiceClient service;

        internal CloudQueueClient(QueueServiceClient service)
        {
            this.service = service;
        }

        public IEnumerable<CloudQueue> ListQueues()
        {
            return service.GetQueues().Select(item => GetQueueReference(item.Name)).ToList();
        }

        public CloudQueue GetQueueReference(string queueName)
        {
            return new CloudQueue(service.GetQueueClient(queueName));
        }
    }

    public class CloudQueue
    {
        private readonly QueueClient queue;

        internal CloudQueue(QueueClient queue)
        {
            this.queue = queue;
            Metadata = new NameValueCollection();
        }

        public string Name
        {
            get { return queue.Name; }
        }

        public int? ApproximateMessageCount { get; private set; }

        public NameValueCollection Metadata { get; private set; }

        public bool CreateIfNotExist()
        {
            // The service answers 201 when it made the queue, 204 or nothing when it was there.
            Azure.Response response = queue.CreateIfNotExists();
            return response != null && response.Status == 201;
        }

        public bool Exists()
        {
            return queue.Exists().Value;
        }

        public void Delete()
        {
            queue.Delete();
        }

        public void Clear()
        {
            queue.ClearMessages();
        }

        public void AddMessage(CloudQueueMessage message)
        {
            queue.SendMessage(message.AsString);
        }

        public CloudQueueMessage GetMessage()
        {
            QueueMessage message = queue.ReceiveMessage().Value;
            if (message == null)
                return null;
            return new CloudQueueMessage(message.Body.ToString(), message.MessageId, message.PopReceipt);
        }

        public IEnumerable<CloudQueueMessage> PeekMessages(int messageCount)
        {
            return queue.PeekMessages(messageCount).Value
                .Select(message => new CloudQueueMessage(message.Body.ToString(), message.MessageId, null))
                .ToList();
        }

        public void DeleteMessage(CloudQueueMessage message)
        {
            queue.DeleteMessage(message.Id, message.PopReceipt);
        }

        /// <summary>
        /// This stub returns nothing and only stores the count in ApproximateMessageCount, while
        /// the StorageClient library's RetrieveApproximateMessageCount also returns that count as
        /// an int.
        /// </summary>
        public void RetrieveApproximateMessageCount()
        {
            ApproximateMessageCount = queue.GetProperties().Value.ApproximateMessagesCount;
        }

        public void FetchAttributes()
        {
            Metadata.Clear();
            foreach (KeyValuePair<string, string> item in queue.GetProperties().Value.Metadata)
                Metadata.Add(item.Key, item.Value);
        }

        public void SetMetadata()
        {
            queue.SetMetadata(Metadata.AllKeys.ToDictionary(key => key, key => Metadata[key]));
        }
    }

    public class CloudQueueMessage
    {
        public CloudQueueMessage(string content)
        {
            AsString = content;
        }

        internal CloudQueueMessage(string content, string id, string popReceipt) : this(content)
        {
            Id = id;
            PopReceipt = popReceipt;
        }

        public string AsString { get; private set; }

        public string Id { get; private set; }

        public string PopReceipt { get; private set; }
    }
}
