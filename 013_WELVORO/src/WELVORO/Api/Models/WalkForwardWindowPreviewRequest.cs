namespace WELVORO.Api.Models;

/// <summary>How a walk-forward span is cut into windows: the window fields of WalkForwardRequest, previewed without a run.</summary>
public sealed record WalkForwardWindowPreviewRequest
{
    public DateTime StartDate { get; init; }
    public DateTime EndDate { get; init; }
    public WalkForwardMode Mode { get; init; }
    public int NumberOfWindows { get; init; } = 5;
    public double InSampleRatio { get; init; } = 0.7;
    public int? WindowSizeDays { get; init; }
    public int? StepSizeDays { get; init; }
    public int PurgeGapDays { get; init; }
    public WalkForwardInnerValidationConfig? InnerValidation { get; init; }
}
