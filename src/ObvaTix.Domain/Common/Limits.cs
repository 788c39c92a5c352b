/*
 * Length and count limits used in domain validation, grouped by area: users, freezers, storage
 * levels, box types, favourites, sample types, custom fields, samples and printing. In the code
 * shown, PrinterProfile passes PrinterNameMax, PrinterTargetMax and RawTemplateMax to Guard as
 * maximum lengths.
 */
namespace ObvaTix.Domain.Common;

/// <summary>
/// Field length limits.
/// </summary>
public static class Limits
{
    /// <summary>
    /// UserNameMin is the only minimum in this class; every other constant is an upper limit.
    /// </summary>
    public const int UserNameMin = 3;
    public const int UserNameMax = 64;
    public const int DisplayNameMax = 128;
    public const int EmailMax = 256;
    public const int PhoneMax = 64;
    public const int NotesMax = 1024;
    public const int PasswordMax = 256;

    public const int FreezerNameMax = 64;
    public const int FreezerDescriptionMax = 256;
    public const int FreezerLocationMax = 128;
    public const int ContainerKindMax = 32;

    public const int LevelNameMax = 32;
    /// <summary>
    /// MaxStorageLevels and MaxChildrenPerNode limit counts of levels and children, not text
    /// lengths.
    /// </summary>
    public const int MaxStorageLevels = 5;
    public const int MaxChildrenPerNode = 999;
    public const int NodeLabelMax = 32;

    public const int BoxTypeNameMax = 64;
    public const int BoxDimensionMax = 32;
    public const int BoxNameMax = 32;

    public const int FavoriteNameMax = 64;

    public const int SampleTypeNameMax = 64;
    public const int SampleTypeDescriptionMax = 256;
    public const int IconMax = 64;
    public const int BarcodeSuffixesMax = 128;

    public const int FieldNameMax = 64;
    public const int FieldOptionMax = 128;
    /// <summary>
    /// FieldOptionsMaxCount limits how many options a field can have, while FieldOptionMax limits
    /// the length of each option.
    /// </summary>
    public const int FieldOptionsMaxCount = 200;
    public const int FieldValueMax = 4000;

    public const int SampleNameMax = 128;
    public const int SampleDescriptionMax = 1024;
    public const int BarcodeMax = 64;
    public const int PatientNumberMax = 16;
    public const int PatientDocumentMax = 32;
    public const int ReferringHospitalMax = 128;
    public const int SectorMax = 64;
    public const int StudyCodesMax = 1024;
    public const int StudyCodeMax = 32;
    public const int StudyNameMax = 128;

    /// <summary>
    /// The printing limits below match the checks in PrinterProfile; RawTemplateMax allows
    /// templates of up to 4000 characters.
    /// </summary>
    public const int PrinterNameMax = 64;
    public const int PrinterTargetMax = 256;
    public const int RawTemplateMax = 4000;
    public const int BarcodePrefixMax = 16;
}
