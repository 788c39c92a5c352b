/*
 * Where a user lands after login; Home (0) is the enum default.
 */
namespace ObvaTix.Domain.Users;

public enum LoginLanding
{
    Home = 0,
    LastBox = 1,
    MySamples = 2,
}
