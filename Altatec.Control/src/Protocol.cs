/*
 * Defines the messages exchanged with control clients: a command request and a compact action
 * summary.
 */
using System.Text.Json;

namespace Altatec.Control;

public sealed record Request(
    string Command,
    string? ActionId = null,
    int Version = 1,
    string? Caption = null,
    bool DrawCaption = false,
    int CaptionFontSize = 10);

public sealed record ActionSummary(
    string Id,
    string Name,
    string? LongAction = null);

public sealed record Response(
    bool Success,
    string Code,
    string Message,
    string? Image = null,
    string? Title = null,
    bool CaptionRendered = false,
    bool Live = false,
    IReadOnlyList<ActionSummary>? Actions = null);
