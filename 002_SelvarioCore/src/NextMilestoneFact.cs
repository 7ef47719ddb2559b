namespace Selvario.Core;

/// <summary>The nearest milestone still ahead, and how far away it is.</summary>
public sealed record NextMilestoneFact(string Title, string Date, string Label);
