/// <summary>
/// Named rate-limit policies applied to endpoints.
/// </summary>
internal static class RateLimits
{
    /// <summary>Policy for the login endpoint.</summary>
    public const string Login = "login";

    /// <summary>Policy for heavy requests.</summary>
    public const string Heavy = "heavy";
}
