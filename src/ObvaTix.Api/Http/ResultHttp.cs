using Microsoft.EntityFrameworkCore;
using ObvaTix.Application.Common;
using ObvaTix.Application.DataExchange;
using ObvaTix.Domain.Common;

namespace ObvaTix.Api.Http;

/// <summary>
/// Turns service results and expected exceptions into HTTP responses: an error is a JSON body with
/// kind, code, message and details under the status its kind stands for.
/// </summary>
public static class ResultHttp
{
    /// <summary>200 with the value, or the error.</summary>
    public static IResult ToHttp<T>(this Result<T> result)
        => result.IsSuccess ? Results.Ok(result.Value) : result.Error!.ToHttp();

    /// <summary>204, or the error.</summary>
    public static IResult ToHttp(this Result result)
        => result.IsSuccess ? Results.NoContent() : result.Error!.ToHttp();

    /// <summary>The file as a download, or the error.</summary>
    public static IResult ToHttp(this Result<FileResultDto> result)
        => result.IsSuccess
            ? Results.File(result.Value!.Content, result.Value.ContentType, result.Value.FileName)
            : result.Error!.ToHttp();

    /// <summary>The stream as a download named <paramref name="fileName"/>, or the error.</summary>
    public static IResult ToHttp(this Result<Stream> result, string fileName)
        => result.IsSuccess ? Results.File(result.Value!, "application/octet-stream", fileName) : result.Error!.ToHttp();

    public static IResult ToHttp(this Error error)
        => Body(error.Kind, error.Code, error.Message, error.Details);

    /// <summary>
    /// Maps what services throw for expected failures: a broken domain rule is 422 with its code,
    /// a stale version 409.
    /// </summary>
    public static IApplicationBuilder UseResultExceptions(this IApplicationBuilder app)
        => app.Use(async (context, next) =>
        {
            IResult? failure = null;
            try
            {
                await next(context);
            }
            catch (DomainException ex) when (!context.Response.HasStarted)
            {
                failure = Body(ErrorKind.Validation, ex.Code, ex.Message, null);
            }
            catch (DbUpdateConcurrencyException) when (!context.Response.HasStarted)
            {
                failure = Body(ErrorKind.Conflict, "concurrency.conflict",
                    "The record was changed by someone else; reload it and try again.", null);
            }
            if (failure is not null)
            {
                await failure.ExecuteAsync(context);
            }
        });

    private static IResult Body(ErrorKind kind, string code, string message, object? details)
        => Results.Json(new { kind, code, message, details }, statusCode: kind switch
        {
            ErrorKind.Validation => StatusCodes.Status422UnprocessableEntity,
            ErrorKind.NotFound => StatusCodes.Status404NotFound,
            ErrorKind.Conflict => StatusCodes.Status409Conflict,
            ErrorKind.Forbidden => StatusCodes.Status403Forbidden,
            ErrorKind.Unauthorized => StatusCodes.Status401Unauthorized,
            ErrorKind.PreconditionFailed => StatusCodes.Status412PreconditionFailed,
            ErrorKind.Unavailable => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status500InternalServerError,
        });
}
