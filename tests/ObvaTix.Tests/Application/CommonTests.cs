/*
 * Pure unit tests of shared helpers. They cover PageRequest clamping, CsvWriter quoting and its
 * byte order mark, and PasswordPolicy checks against fixed SecurityOptions.
 */
using System.Text;
using ObvaTix.Application.Common;
using ObvaTix.Application.Users;

namespace ObvaTix.Tests.Application;

public class CommonTests
{
    /// <summary>
    /// Page 0 with size 0 clamps to page 1 and size 1, with skip 0. Page 3 with size 20 skips 40. A
    /// size of 10,000 is capped at MaxPageSize, and page 2 then skips that cap. For the last row,
    /// (int.MaxValue - 1) * 100 would overflow, so Skip saturates at int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, 1, 0)]
    [InlineData(3, 20, 3, 20, 40)]
    [InlineData(2, 10_000, 2, PageRequest.MaxPageSize, PageRequest.MaxPageSize)]
    [InlineData(int.MaxValue, 100, int.MaxValue, 100, int.MaxValue)]
    public void PageRequest_keeps_page_size_and_skip_in_bounds(int page, int size, int safePage, int safeSize, int skip)
    {
        var request = new PageRequest(page, size);
        Assert.Equal((safePage, safeSize, skip), (request.SafePage, request.SafePageSize, request.Skip));
    }

    /// <summary>
    /// Without quoteAll, only cells holding the delimiter, a quote or a line break are quoted.
    /// Inner quotes are doubled, a null cell stays empty and unquoted even with quoteAll, and each
    /// row ends with CRLF.
    /// </summary>
    [Theory]
    [InlineData(',', false, "plain,\"a,b\",\"say \"\"hi\"\"\",,\"two\nlines\"\r\n")]
    [InlineData(',', true, "\"plain\",\"a,b\",\"say \"\"hi\"\"\",,\"two\nlines\"\r\n")]
    public void CsvWriter_quotes_cells_that_need_it(char delimiter, bool quoteAll, string expected)
    {
        var csv = new CsvWriter(delimiter, quoteAll);
        csv.Row(["plain", "a,b", "say \"hi\"", null, "two\nlines"]);
        var bytes = csv.ToUtf8WithBom();

        // The output starts with the three-byte UTF-8 preamble, which is stripped before the text
        // is compared.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        Assert.Equal(expected, Encoding.UTF8.GetString(bytes[3..]));
    }

    private static readonly SecurityOptions Options = new() { PasswordMinLength = 8, PasswordRequiredClasses = 3 };

    /// <summary>
    /// The user name is trimmed, and the containment check ignores case, so " Horse " is found in
    /// "Correct horse9". A blank user name skips that check.
    /// </summary>
    [Theory]
    [InlineData("Ab1!", null, "password.too_short")]
    [InlineData("lowercase12", null, "password.weak")]
    [InlineData("Correct horse9", " Horse ", "password.contains_username")]
    [InlineData("Correct horse", "  ", null)]
    [InlineData("Correct-Horse-9", "anna", null)]
    public void PasswordPolicy_checks_length_classes_and_user_name(string password, string? userName, string? code)
        => Assert.Equal(code, PasswordPolicy.Validate(password, userName, Options)?.Code);

    [Fact]
    public void PasswordPolicy_rejects_overlong_and_empty_passwords_whatever_the_options()
    {
        // 200 + 56 + 1 makes a 257-character password, which is too long under these options. An
        // empty password is too short even when the minimum length is 0.
        Assert.Equal("password.too_long", PasswordPolicy.Validate(new string('a', 200) + new string('B', 56) + "1", null, Options)?.Code);
        Assert.Equal("password.too_short", PasswordPolicy.Validate("", null, new SecurityOptions { PasswordMinLength = 0 })?.Code);
    }
}
