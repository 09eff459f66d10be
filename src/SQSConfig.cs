/*
 * Holds the endpoint, the long-term keys and the queue identity that Messenger uses to get session
 * credentials and locate its queue.
 */
namespace ObvoVo
{
    public class SQSConfig
    {
        public string URL { get; set; }
        public string AccessKeyID { get; set; }
        public string SecretAccessKey { get; set; }
        public string AWSSQSQueue { get; set; }
        public string AWSSQSOwnerAccountId { get; set; }
    }
}
