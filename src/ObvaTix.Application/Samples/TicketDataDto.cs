namespace ObvaTix.Application.Samples;

/// <summary>
/// Lab ticket payload kept with a sample.
/// </summary>
/// <param name="PatientNumber">Tenant patient number (digits).</param>
/// <param name="Document">Patient document number.</param>
/// <param name="BirthDate">Patient birthdate.</param>
/// <param name="ReferringHospital">Referring hospital name.</param>
/// <param name="ReceptionDate">Sample reception date.</param>
/// <param name="Sector">Optional lab-sector code.</param>
/// <param name="Studies">Optional study-tag codes.</param>
public sealed record TicketDataDto(
    string PatientNumber,
    string Document,
    DateOnly? BirthDate,
    string ReferringHospital,
    DateOnly? ReceptionDate,
    string? Sector = null,
    IReadOnlyList<string>? Studies = null);
