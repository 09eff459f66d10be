/*
 * Messenger wraps an SQS client for one queue. Its constructor trades long-term access keys for
 * temporary session credentials. SendMessage then posts a text body, and FetchMessageFromSQS
 * receives at most one message. Each operation first resolves the queue URL from the queue name
 * and owner account in the SQSConfig given at construction. AWS errors are not caught here and
 * reach the caller.
 */
using Amazon.Runtime;
using Amazon.SecurityToken.Model;
using Amazon.SQS;
using Amazon.SQS.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObvoVo
{
    public class Messenger
    {
        /// <summary>
        /// Static, so one client is shared by every Messenger, and each constructor call replaces
        /// it with a client for its own config.
        /// </summary>
        private static AmazonSQSClient _client;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private SQSConfig sqsConfig;
        public Messenger(SQSConfig _sqsConfig)
        {
            sqsConfig = _sqsConfig;
            // Makes a blocking call to the security token service during construction. Creating a
            // Messenger therefore throws if the keys are rejected or the service cannot be
            // reached.
            SessionAWSCredentials tempCredentials = GetTemporaryCredentials(sqsConfig.AccessKeyID,
                                                                            sqsConfig.SecretAccessKey);
            // Points the client at sqsConfig.URL. Setting RegionEndpoint clears ServiceURL, so the
            // Asia Pacific (Sydney) region endpoint is set first and the URL then takes its place.
            var sqsClientConfig = new AmazonSQSConfig()
            {
                RegionEndpoint = Amazon.RegionEndpoint.APSoutheast2,
                ServiceURL = sqsConfig.URL
            };
            _client?.Dispose();
            _client = new AmazonSQSClient(tempCredentials, sqsClientConfig);

        }
        public async Task SendMessage(string content)
        {
            // The queue URL is looked up by name and owner account on every send, which adds one
            // request per message.
            var queueUrlRequest = new GetQueueUrlRequest { QueueName = sqsConfig.AWSSQSQueue, QueueOwnerAWSAccountId = sqsConfig.AWSSQSOwnerAccountId };
            var response = await _client.GetQueueUrlAsync(queueUrlRequest);
            var sendMessageRequest = new SendMessageRequest { QueueUrl = response.QueueUrl, MessageBody = content };
            // The send result is discarded; success is shown only by the task completing without
            // an exception.
            await _client.SendMessageAsync(sendMessageRequest);
        }
        public async Task<string> FetchMessageFromSQS(bool willRemove = false)
        {
            var queueUrlRequest = new GetQueueUrlRequest { QueueName = sqsConfig.AWSSQSQueue, QueueOwnerAWSAccountId = sqsConfig.AWSSQSOwnerAccountId };
            var response = await _client.GetQueueUrlAsync(queueUrlRequest);
            // Waits up to 1 second for a message, and hides a received message from other readers
            // for 60 seconds. With no MaxNumberOfMessages set, at most one message comes back.
            var receiveMessageRequest = new ReceiveMessageRequest
            {
                QueueUrl = response.QueueUrl,
                WaitTimeSeconds = 1,
                VisibilityTimeout = 60,
                AttributeNames = new List<String> { "All" }
            };
            var msgResponse = await _client.ReceiveMessageAsync(receiveMessageRequest);
            var msg = msgResponse.Messages.FirstOrDefault();
            // The body of a received message is returned, or null when none arrived. With
            // willRemove true the message is deleted by its receipt handle first; with willRemove
            // false it becomes visible on the queue again after the 60-second timeout.
            if (willRemove && msg != null)
            {
                await _client.DeleteMessageAsync(response.QueueUrl, msg.ReceiptHandle);
            }
            return msg?.Body;
        }

        private static SessionAWSCredentials GetTemporaryCredentials(string accessKeyId, string secretAccessKeyId)
        {
            using (var stsClient = new Amazon.SecurityToken.AmazonSecurityTokenServiceClient(accessKeyId,
                secretAccessKeyId))
            {
                var getSessionTokenRequest = new GetSessionTokenRequest();
                // 7200 seconds gives a two-hour session token.
                getSessionTokenRequest.DurationSeconds = 7200; // seconds
                Credentials credentials =
                    stsClient.GetSessionToken(getSessionTokenRequest).Credentials;
                return new SessionAWSCredentials(credentials.AccessKeyId,
                    credentials.SecretAccessKey,
                    credentials.SessionToken);
            }
        }
    }
}
