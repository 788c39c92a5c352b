namespace ObvaTix.Domain.Samples;

public enum FieldType
{
    /// <summary>
    /// Values start at 1, so 0 is not a valid field type.
    /// </summary>
    Date = 1,
    Text = 2,
    TextArea = 3,
    Checkbox = 4,
    List = 5,
    Choice = 6,
    Radio = 7,
    Url = 8,
    ImageUrl = 9,
}
