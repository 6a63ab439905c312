namespace ChatApp.Models
{
    /// <summary>
    /// One chat message, as it travels through the realtime channel.
    /// </summary>
    public class MessageModel
    {
        public ChatUserModel User { get; set; }
        public string Message { get; set; }
        public string ChannelName { get; set; }
        public string SelectedTopic { get; set; }
        public string Source { get; set; }
    }
}
