
/*
 * Carries a player rebellion's new country id, triggering event, and events.
 */
namespace WorldEvolution.App.Simulation;

public sealed record PlayerRebellionResult(int NewCountryId, WorldEvent RebellionEvent, IReadOnlyList<WorldEvent> Events);
