/*
 * Carries a setup result: menu path, save permission, and named checks with detail.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

internal sealed record SetupReport(string MenuPath, bool CanSave, IReadOnlyList<SetupCheck> Checks);
internal sealed record SetupCheck(string Name, bool Good, string Detail);
