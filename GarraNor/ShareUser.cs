namespace GarraNor
{
    /// <summary>
    /// One recipient of a share: an e-mail address (or group or domain), what it may do and what
    /// kind of scope it is. The lower-case enum names are the values the document services use.
    /// </summary>
    public class ShareUser
    {
        public enum ScopeType
        {
            User,
            Group,
            Domain,
            Default
        }

        public enum RoleValue
        {
            Writer,
            Reader,
            Owner
        }

        public ShareUser(string email, RoleValue role, ScopeType scope)
        {
            Email = email;
            Role = role;
            Scope = scope;
        }

        public string Email { get; private set; }

        public RoleValue Role { get; private set; }

        public ScopeType Scope { get; private set; }
    }
}
