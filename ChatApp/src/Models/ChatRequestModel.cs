namespace ChatApp.Models
{
    /// <summary>
    /// A visitor's chat request, waiting or missed.
    /// </summary>
    public class ChatRequestModel
    {
        public string ChannelName { get; set; }
        public int MessageRequestId { get; set; }
        public string SelectedTopic { get; set; }
        public string UserName { get; set; }
        public string ChatStatus { get; set; }
    }
}
