namespace CyveRel.Core;

/// <summary>One row of the actions journal (actions_log).</summary>
public sealed record ActionRecord(long Id, string PerformedAt, string StableId, string Action, string Result);
