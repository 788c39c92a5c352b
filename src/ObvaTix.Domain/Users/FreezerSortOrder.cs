/*
 * Orders a freezer list can use; Number (0) is the enum default.
 */
namespace ObvaTix.Domain.Users;

public enum FreezerSortOrder
{
    Number = 0,
    Name = 1,
    Description = 2,
}
