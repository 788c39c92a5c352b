/*
 * Checks a candidate password in a fixed order: minimum length, maximum length, character-class
 * variety, then whether it contains the user name. It returns the first rule that fails as a
 * validation Error, or null when all rules pass.
 */
using ObvaTix.Application.Common;
using ObvaTix.Domain.Common;

namespace ObvaTix.Application.Users;

/// <summary>Enforces the configured password rules.</summary>
public static class PasswordPolicy
{
    /// <summary>Validates a password; the user name is checked when known.</summary>
    public static Error? Validate(string password, string? userName, SecurityOptions options)
    {
        // A null or empty password counts as too short, even when the configured minimum is zero.
        if (string.IsNullOrEmpty(password) || password.Length < options.PasswordMinLength)
        {
            return Error.Validation(
                "password.too_short",
                $"The password must be at least {options.PasswordMinLength} characters long.");
        }

        if (password.Length > Limits.PasswordMax)
        {
            return Error.Validation("password.too_long", "The password is too long.");
        }

        // Each class counts at most once. For example, "abc123!" scores 3 (lower, digit, symbol),
        // and whitespace counts as a symbol.
        var classes = 0;
        if (password.Any(char.IsLower)) classes++;
        if (password.Any(char.IsUpper)) classes++;
        if (password.Any(char.IsDigit)) classes++;
        if (password.Any(c => !char.IsLetterOrDigit(c))) classes++;

        if (classes < options.PasswordRequiredClasses)
        {
            return Error.Validation(
                "password.weak",
                $"Use at least {options.PasswordRequiredClasses} of: lowercase, uppercase, digits, symbols.");
        }

        // The check ignores case and the user name's surrounding whitespace, so user " Ann "
        // rejects "xANNx1!".
        if (!string.IsNullOrWhiteSpace(userName) && password.Contains(userName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return Error.Validation("password.contains_username", "The password must not contain the user name.");
        }

        return null;
    }
}
