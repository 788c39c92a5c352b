/*
 * Reports how many boxes, samples and labels a relocation moved.
 */
namespace ObvaTix.Application.Storage;

public sealed record RelocateResultDto(int BoxesMoved, int SamplesMoved, int LabelsMoved);
