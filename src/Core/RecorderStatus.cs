namespace Switchboard.Core;

/// <summary>What the recorder is doing right now, as one value.</summary>
public sealed record RecorderStatus(string Text, bool Running, long LastRecord, int Ports);
