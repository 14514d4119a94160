namespace Switchboard.Core;

/// <summary>One row of the alert feed.</summary>
public sealed record AlertRow(long Id, long Ts, string Kind, string Title, string Message, int Port, string Proto);
