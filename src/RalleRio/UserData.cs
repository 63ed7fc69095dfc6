using VelnoZa;

namespace RalleRio
{
    /// <summary>
    /// No property has a serialize attribute, so ObjectXmlSerializer writes none of them.
    /// </summary>
    class UserData
    {
        //Normal username/pw for sync
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserId { get; set; }
        public string Uuid { get; set; }

        //SSL username/pw for REST calls
        public string RestUsername { get; set; }
        public string RestPassword { get; set; }
        public string RestDeviceId { get; set; }
    }
}
