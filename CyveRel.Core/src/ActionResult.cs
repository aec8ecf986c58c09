namespace CyveRel.Core;

/// <summary>
/// Outcome of a disable or restore; ActionId is the journal entry to pass to RestoreAsync, 0 when
/// nothing was journalled.
/// </summary>
public sealed record ActionResult(bool Ok, long ActionId, string Message);
