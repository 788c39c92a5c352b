/*
 * Maps the printing routes under /api/printing. Any Reader can read printer profiles and the
 * barcode sequence, but only Admin can change them. Printing labels needs Writer and runs under
 * the Heavy limiter.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Printing;

namespace ObvaTix.Api.Endpoints;

/// <summary>Printer profiles, the barcode sequence and sample labels.</summary>
public static class PrintingEndpoints
{
    public static void MapPrintingEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/printing").RequireAuthorization(Policies.Reader);
        g.MapGet("/profiles", async (PrintingService s, CancellationToken ct) => Results.Ok(await s.ListProfilesAsync(ct)));
        g.MapGet("/profiles/{id:guid}", async (Guid id, PrintingService s, CancellationToken ct) => (await s.GetProfileAsync(id, ct)).ToHttp());
        // Create and update share PrinterProfileRequest, and both require Admin on top of Reader.
        g.MapPost("/profiles", async (PrinterProfileRequest request, PrintingService s, CancellationToken ct) =>
            (await s.CreateProfileAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        g.MapPut("/profiles/{id:guid}", async (Guid id, PrinterProfileRequest request, PrintingService s, CancellationToken ct) =>
            (await s.UpdateProfileAsync(id, request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        g.MapDelete("/profiles/{id:guid}", async (Guid id, PrintingService s, CancellationToken ct) =>
            (await s.DeleteProfileAsync(id, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        // The sequence GET always answers 200 with the service value, while the PUT goes through
        // ToHttp and can fail.
        g.MapGet("/barcode-sequence", async (PrintingService s, CancellationToken ct) => Results.Ok(await s.GetBarcodeSequenceAsync(ct)));
        g.MapPut("/barcode-sequence", async (BarcodeSequenceRequest request, PrintingService s, CancellationToken ct) =>
            (await s.UpdateBarcodeSequenceAsync(request, ct)).ToHttp()).RequireAuthorization(Policies.Admin);
        // Sent straight to a raw-commands printer there is no file: 204.
        g.MapPost("/labels", async (LabelRequest request, PrintingService s, CancellationToken ct) =>
        {
            // The result is handled here rather than by ToHttp. An error keeps its status, a
            // returned file is sent with its own content type and name, and a null value gives the
            // 204 described above.
            var result = await s.PrintLabelsAsync(request, ct);
            return !result.IsSuccess ? result.Error!.ToHttp()
                : result.Value is { } file ? Results.File(file.Content, file.ContentType, file.FileName) : Results.NoContent();
        }).RequireAuthorization(Policies.Writer).RequireRateLimiting(RateLimits.Heavy);
    }
}
