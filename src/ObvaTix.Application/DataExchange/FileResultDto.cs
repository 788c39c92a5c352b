/*
 * Holds a file's name, content type and raw bytes together.
 */
namespace ObvaTix.Application.DataExchange;

public sealed record FileResultDto(string FileName, string ContentType, byte[] Content);
