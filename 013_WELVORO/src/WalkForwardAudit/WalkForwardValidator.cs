/*
 * Audits one persisted walk-forward window's selection record against its parent result and
 * rejects it with an InvalidDataException at the first mismatch. The checks run in stages that
 * match how far the selection has been published. The date layout of the search, purge gap and
 * inner validation ranges is checked first, then the frozen shortlist and each candidate, then the
 * work counters. After that, the stored winner is checked against a fresh recomputation by
 * WalkForwardService.SelectFromCandidates, and finally the fields that a completed window must
 * carry.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using App.Conversion;

namespace WalkForwardAudit;

/// <summary>
/// Verifies that a persisted walk-forward selection is coherent with its parent walk-forward
/// and with the deterministic winner selection.
/// </summary>
internal static class WalkForwardValidator
{
    /// <summary>
    /// Returns normally only when every check for the selection's current stage passes. An unfrozen
    /// selection exits at the freeze check, and a frozen but unselected one exits at the selection
    /// check, so later checks only ever see records that have reached their stage.
    /// </summary>
    public static void ValidateSelection(WalkForwardResultResponse result, WalkForwardWindow window)
    {
        var innerValidation = result.InnerValidation;
        if (innerValidation is null || window.Selection is null) throw new InvalidDataException("Persisted completed walk-forward is missing its atomic selection.");
        // Wraps the configuration validator's ArgumentException so that callers only ever need to
        // handle InvalidDataException.
        try { ConfigValidator.Validate(innerValidation); }
        catch (ArgumentException ex) { throw new InvalidDataException("Persisted walk-forward inner validation is internally inconsistent.", ex); }
        var selection = window.Selection ?? throw new InvalidDataException("Persisted completed walk-forward is missing its atomic selection.");
        // The ranges must meet without overlap: the purge gap starts one tick after SearchEnd and
        // ends at InnerValidationStart. Because the validation end is inclusive, its length is
        // measured as end plus one tick minus start. For example, a start at day 10 00:00 and an
        // end at day 16 23:59:59.9999999 give exactly 7 days. A missing purge bound makes the
        // difference null, which never equals PurgeGapDays, so it throws. The last condition
        // requires at least one full day of search.
        if (selection.PolicyVersion != WalkForwardReproducibility.PolicyVersion
            || selection.TargetMetric != result.TargetMetric
            || !double.IsFinite(selection.RequestedRecencyLambda)
            || selection.RequestedRecencyLambda < 0
            || selection.RequestedRecencyLambda > 1
            || selection.SearchStart != window.InSampleStart
            || selection.SearchStart.Kind != DateTimeKind.Utc
            || selection.SearchEnd.Kind != DateTimeKind.Utc
            || selection.InnerValidationStart.Kind != DateTimeKind.Utc
            || selection.InnerValidationEnd != window.InSampleEnd
            || selection.InnerPurgeGapStart != selection.SearchEnd.AddTicks(1)
            || selection.InnerPurgeGapEnd != selection.InnerValidationStart
            || (selection.InnerPurgeGapEnd - selection.InnerPurgeGapStart)?.TotalDays != innerValidation.PurgeGapDays
            || (selection.InnerValidationEnd.AddTicks(1) - selection.InnerValidationStart).TotalDays != innerValidation.ValidationDays
            || selection.SearchEnd < selection.SearchStart.AddDays(1).AddTicks(-1)) throw new InvalidDataException("Persisted selection is inconsistent with its parent walk-forward.");
        // A selection that has not been frozen must be empty: no plan hash, no candidates and no
        // selection time.
        if (selection.FrozenAt is null)
        {
            if (selection.PlanHash != null || selection.Candidates.Count != 0 || selection.SelectedAt.HasValue) throw new InvalidDataException("Persisted selection publication state is structurally inconsistent.");
            return;
        }
        // Once frozen, the shortlist must be exactly ShortlistSize long, and the plan hash must
        // match a recomputation over the selection and the inner validation config.
        if (selection.FrozenAt.Value.Kind != DateTimeKind.Utc
            || selection.FrozenAt < result.StartedAt
            || selection.Candidates.Count != innerValidation.ShortlistSize
            || selection.RawTrainingBest == null
            || selection.OptimizationId != window.OptimizationId
            || selection.PlanHash != HashCalculator.Hash(selection, innerValidation)
            || !IdentifierChecks.IsValid(selection.OuterValidationBacktestId)) throw new InvalidDataException("Persisted selection history is chronologically impossible.");
        // HashSet.Add returns false on a repeat, so a duplicate source backtest id or a duplicate
        // parameter fingerprint fails the candidate check below. Both sets compare ordinally.
        var candidateIds = new HashSet<string>(StringComparer.Ordinal);
        var fingerprints = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in selection.Candidates)
        {
            // Each candidate's request must cover exactly the inner validation range, its stored
            // request hash must match, and its status must be one of the five known outcomes.
            if (!candidateIds.Add(candidate.SourceBacktestId)
                || !fingerprints.Add(ParameterComparer.Fingerprint(candidate.Parameters))
                || !double.IsFinite(candidate.TrainingSelectionScore)
                || !double.IsFinite(candidate.RawRequestedMetric)
                || !IdentifierChecks.IsValid(candidate.ValidationBacktestId)
                || candidate.Request is null
                || candidate.Request.StartDate != selection.InnerValidationStart
                || candidate.Request.EndDate != selection.InnerValidationEnd
                || candidate.RequestHash != HashCalculator.Hash(candidate.Request)
                || (candidate.Status != WalkForwardConstants.CandidateRejected
                    && candidate.Status != WalkForwardConstants.CandidateFailed
                    && candidate.Status != WalkForwardConstants.CandidateCompleted
                    && candidate.Status != WalkForwardConstants.CandidateCancelled
                    && candidate.Status != WalkForwardConstants.CandidateAdmissionLost)) throw new InvalidDataException("Persisted selection candidate is invalid or duplicated.");
            // A candidate cannot have started before the shortlist was frozen.
            if (candidate.StartedAt is { } started && (started.Kind != DateTimeKind.Utc || started < selection.FrozenAt)) throw new InvalidDataException("Persisted selection candidate is invalid or duplicated.");
            if (candidate.CompletedAt is { } completed && completed.Kind != DateTimeKind.Utc) throw new InvalidDataException("Persisted selection candidate is invalid or duplicated.");
            if ((candidate.ValidationMetricValue is { } metric && !double.IsFinite(metric))
                || candidate.ClosedTrades < 0) throw new InvalidDataException("Persisted selection candidate is invalid or duplicated.");
            // An eligible candidate must have completed, must have a validation metric and a trade
            // count, and must carry no exclusion reason.
            if (candidate.Eligible
                && (candidate.Status != WalkForwardConstants.CandidateCompleted
                    || candidate.ValidationMetricValue is null
                    || candidate.ClosedTrades is null
                    || candidate.ExclusionReason != null)) throw new InvalidDataException("Persisted selection candidate is invalid or duplicated.");
        }
        var work = selection.Work;
        int[] counts = [work.TrainingEvaluated, work.TrainingSuccessful, work.TrainingFailed, work.InnerPlanned, work.InnerAdmitted, work.InnerCompleted, work.InnerEligible, work.InnerRejected, work.InnerFailed, work.InnerCancelled, work.OuterPlanned, work.OuterAdmitted, work.OuterCompleted];
        // Outcomes cannot exceed admissions. For example, with 5 inner runs admitted, 3 completed,
        // 1 failed and 1 cancelled pass, but 2 cancelled would total 6 and throw. At most one
        // outer run may be admitted.
        if (counts.Any(v => v < 0) || work.TrainingSuccessful + work.TrainingFailed != work.TrainingEvaluated || work.InnerPlanned != innerValidation.ShortlistSize || work.InnerAdmitted > work.InnerPlanned
            || work.InnerCompleted + work.InnerFailed + work.InnerCancelled > work.InnerAdmitted || work.InnerEligible > work.InnerCompleted
            || work.OuterAdmitted > 1 || work.OuterCompleted > work.OuterAdmitted)
            throw new InvalidDataException("Persisted walk-forward work accounting is internally impossible.");
        // A frozen but unselected record must have no selection hash, and the window must not yet
        // point at a validation backtest.
        if (selection.SelectedAt is null)
        {
            if (selection.SelectionHash != null || window.ValidationBacktestId != null) throw new InvalidDataException("Persisted selection publication state is structurally inconsistent.");
            return;
        }
        if (selection.SelectedAt.Value.Kind != DateTimeKind.Utc || selection.SelectedAt < selection.FrozenAt) throw new InvalidDataException("Persisted selection fields disagree with deterministic winner selection.");
        // Recomputes the winner from the stored candidates and requires every stored selected
        // field to equal it. The outer validation id must also differ from every candidate's inner
        // validation id, and the window's id, when set, must match it.
        var selected = WalkForwardService.SelectFromCandidates(selection.Candidates);
        if (selected is null
            || selection.SelectedSourceBacktestId != selected.SourceBacktestId
            || selection.SelectedTrainingSelectionScore != selected.TrainingSelectionScore
            || selection.SelectedRawRequestedMetric != selected.RawRequestedMetric
            || selection.SelectedInnerMetric != selected.ValidationMetricValue
            || selection.Candidates.Any(candidate => candidate.ValidationBacktestId == selection.OuterValidationBacktestId)
            || selection.SelectionHash != HashCalculator.Hash(selection)
            || (window.ValidationBacktestId != null && window.ValidationBacktestId != selection.OuterValidationBacktestId)) throw new InvalidDataException("Persisted selection fields disagree with deterministic winner selection.");
        // Only windows whose status is the completed constant go on to have their in-sample metric
        // and parameters compared with the winner, and must show exactly one completed outer run.
        if (window.Status != WalkForwardConstants.CandidateCompleted) return;
        if (window.InSampleMetric != selected.RawRequestedMetric
            || window.OptimizedParameters is null
            || !ParameterComparer.AreEqual(window.OptimizedParameters, selected.Parameters)
            || work.OuterCompleted != 1)
            throw new InvalidDataException("Persisted walk-forward truth fingerprint is invalid.");
    }
}
