namespace ObvaTix.Domain.Users;

public enum DateFormatStyle
{
    /// <summary>
    /// The value 0 makes Iso the default for an unset field.
    /// </summary>
    Iso = 0,  // yyyy-MM-dd
    Uk = 1,   // dd-MMM-yyyy
    Us = 2,   // MMM-dd-yyyy
}
