namespace ObvaTix.Application.Common;

/// <summary>Sign-in and password rules, bound from "ObvaTix:Security".</summary>
public sealed class SecurityOptions
{
    public int PasswordMinLength { get; set; } = 10;

    /// <summary>How many of lowercase, uppercase, digits and symbols a password needs (0 to 4).</summary>
    public int PasswordRequiredClasses { get; set; } = 3;

    /// <summary>0 turns lockout off.</summary>
    public int LockoutMinutes { get; set; } = 15;

    /// <summary>Consecutive failures that lock the account.</summary>
    public int MaxFailedLogins { get; set; } = 5;

    /// <summary>
    /// SHA-256 of the private recovery code for the built-in administrator, as 64 hex characters.
    /// Empty turns recovery off.
    /// </summary>
    public string RecoveryCodeHash { get; set; } = string.Empty;
}

/// <summary>Sample rules, bound from "ObvaTix:Samples".</summary>
public sealed class SampleOptions
{
    /// <summary>When true, no two live samples may carry the same barcode.</summary>
    public bool RequireUniqueBarcodes { get; set; } = true;
}

/// <summary>Import limits, bound from "ObvaTix:Import".</summary>
public sealed class ImportOptions
{
    public long MaxFileBytes { get; set; } = 20 * 1024 * 1024;
}

/// <summary>Report thresholds, bound from "ObvaTix:Reports".</summary>
public sealed class ReportOptions
{
    /// <summary>A freezer at or above this utilization (and below 100) raises a warning.</summary>
    public double CapacityWarningPercent { get; set; } = 90;
}
