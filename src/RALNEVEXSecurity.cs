namespace RALNEVEXSecurity
{
    /// <summary>
    /// A signed-in user: the token, and what renews it once it expires.
    /// </summary>
    public class User
    {
        public User(string username, string password, string jwtToken)
        {
            Username = username;
            Password = password;
            JWTToken = jwtToken;
        }

        public string Username { get; }
        public string Password { get; }
        public string JWTToken { get; set; }
    }
}
