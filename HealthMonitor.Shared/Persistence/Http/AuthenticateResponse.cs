namespace HealthMonitor.Shared.Persistence.Http
{
    /// <summary>
    /// Sign-in answer of the portal; error is null on success and carries the portal's code
    /// (ErrorCodeType) otherwise.
    /// </summary>
    public class AuthenticateResponse
    {
        public string accessToken { get; set; }

        public string refreshToken { get; set; }

        public bool? hasOrganization { get; set; }

        public Error error { get; set; }
    }
}
