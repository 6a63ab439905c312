namespace ChatApp.Models
{
    /// <summary>
    /// The signed-in staff member, as the session service describes them.
    /// </summary>
    public class ChatUserModel
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }
}
