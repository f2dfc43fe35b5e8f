/*
 * Records, per edited file under a root, its backup and both hashes.
 */
using System.Collections.Generic;
namespace Altatec.StreamDeck;

internal sealed record CaptionMigration(string Root, List<CaptionChange> Changes);
internal sealed record CaptionChange(string File, string Backup, string OriginalHash, string ChangedHash);
