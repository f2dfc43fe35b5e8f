/*
 * Pairs a program file with an optional window title, empty by default.
 */
namespace Altatec.StreamDeck;

sealed record ProgramTarget(string File, string WindowTitle = "");
