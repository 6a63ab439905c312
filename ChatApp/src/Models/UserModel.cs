namespace ChatApp.Models
{
    /// <summary>
    /// A staff member in the staff list.
    /// </summary>
    public class UserModel
    {
        public string FullName { get; set; }
        public bool IsOnline { get; set; }
    }
}
