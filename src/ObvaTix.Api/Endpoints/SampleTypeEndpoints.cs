/*
 * Maps the sample type routes under /api/sample-types. Readers can list types, list templates and
 * read one type. Writers create types directly or from a template, edit them, archive or restore
 * them, and manage their fields and field order. Deleting a whole type needs Admin.
 */
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application.Samples;

namespace ObvaTix.Api.Endpoints;

/// <summary>Sample types, their templates and their fields.</summary>
public static class SampleTypeEndpoints
{
    public static void MapSampleTypeEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/sample-types").RequireAuthorization(Policies.Reader);
        // Archived types are left out unless the query string has includeArchived=true.
        g.MapGet("", async (SampleTypeService s, CancellationToken ct, bool includeArchived = false) =>
            Results.Ok(await s.ListAsync(includeArchived, ct)));
        // Templates come from a synchronous call, so this handler is not async.
        g.MapGet("/templates", (SampleTypeService s) => Results.Ok(s.ListTemplates()));
        g.MapGet("/{id:guid}", async (Guid id, SampleTypeService s, CancellationToken ct) => (await s.GetAsync(id, ct)).ToHttp());
        g.MapDelete("/{id:guid}", async (Guid id, SampleTypeService s, CancellationToken ct) =>
            (await s.DeleteAsync(id, ct)).ToHttp()).RequireAuthorization(Policies.Admin);

        // This nested group has an empty prefix, so the paths stay the same, and Writer is
        // required on top of Reader.
        var w = g.MapGroup("").RequireAuthorization(Policies.Writer);
        w.MapPost("", async (SampleTypeRequest request, SampleTypeService s, CancellationToken ct) => (await s.CreateAsync(request, ct)).ToHttp());
        w.MapPost("/from-template", async (CreateFromTemplateRequest request, SampleTypeService s, CancellationToken ct) =>
            (await s.CreateFromTemplateAsync(request, ct)).ToHttp());
        w.MapPut("/{id:guid}", async (Guid id, SampleTypeRequest request, SampleTypeService s, CancellationToken ct) =>
            (await s.UpdateAsync(id, request, ct)).ToHttp());
        // One route both archives and restores: archived defaults to true, and ?archived=false
        // undoes the archiving.
        w.MapPost("/{id:guid}/archive", async (Guid id, SampleTypeService s, CancellationToken ct, bool archived = true) =>
            (await s.SetArchivedAsync(id, archived, ct)).ToHttp());
        w.MapPost("/{id:guid}/fields", async (Guid id, FieldRequest request, SampleTypeService s, CancellationToken ct) =>
            (await s.AddFieldAsync(id, request, ct)).ToHttp());
        w.MapPut("/{id:guid}/fields/{fieldId:guid}", async (Guid id, Guid fieldId, FieldRequest request, SampleTypeService s, CancellationToken ct) =>
            (await s.UpdateFieldAsync(id, fieldId, request, ct)).ToHttp());
        w.MapDelete("/{id:guid}/fields/{fieldId:guid}", async (Guid id, Guid fieldId, SampleTypeService s, CancellationToken ct) =>
            (await s.DeleteFieldAsync(id, fieldId, ct)).ToHttp());
        // The fixed segment order cannot clash with {fieldId:guid}, because order is not a GUID.
        w.MapPut("/{id:guid}/fields/order", async (Guid id, ReorderFieldsRequest request, SampleTypeService s, CancellationToken ct) =>
            (await s.ReorderFieldsAsync(id, request, ct)).ToHttp());
    }
}
