/*
 * Holds authorization policy names as string constants, so code naming a policy can reference one
 * shared value.
 */
namespace ObvaTix.Api.Security;

/// <summary>
/// Authorization policy names.
/// </summary>
public static class Policies
{
    public const string Reader = "reader";
    public const string Writer = "writer";
    public const string Admin = "admin";

    public const string SuperAdmin = "superadmin";
}
