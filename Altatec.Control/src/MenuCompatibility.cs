/*
 * Inspects the selection-menu executable's metadata and IL without loading it, checking that
 * MainWindow's ConfigureStreamDeckCounter stores into all four required fields. It walks the
 * method body opcode by opcode, using a reflection-built opcode table for operand sizes. Any
 * unknown opcode or operand running past the end gives false.
 */
using System.Collections.Frozen;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Altatec.Control;

/// <summary>Determines whether an optional Deck counter is really wired to a suitable Deck provider.</summary>
public static class MenuCompatibility
{
    /// <summary>
    /// OpCode.Value is a short, so two-byte opcodes are negative; casting to ushort turns them into
    /// 0xFExx keys that match the codes built in the scan loop.
    /// </summary>
    private static readonly FrozenDictionary<ushort, OpCode> Codes = typeof(OpCodes).GetFields()
        .Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null)!).ToFrozenDictionary(op => (ushort)op.Value);

    /// <param name="file">Path to altatecAuswahlmenue.exe</param>
    /// <returns>True only when all required stores are assigned inside the optional counter setup method</returns>
    public static bool HasConfiguredCounters(string file)
    {
        using var stream = File.OpenRead(file);
        using var pe = new PEReader(stream);
        if (!pe.HasMetadata) return false;
        var md = pe.GetMetadataReader();
        foreach (var typeHandle in md.TypeDefinitions)
        {
            var type = md.GetTypeDefinition(typeHandle);
            if (md.GetString(type.Name) != "MainWindow") continue;
            var required = new HashSet<string>(["_DeckCounterProvider", "_DeckCounterMetadataProvider", "_DeckQuickAction", "_DeckExternalPrograms"]);
            // Maps each field's metadata token to its name so stfld operands resolve; stores to
            // fields of other types never match.
            var fields = type.GetFields().ToDictionary(h => MetadataTokens.GetToken(h), h => md.GetString(md.GetFieldDefinition(h).Name));
            foreach (var handle in type.GetMethods())
            {
                var method = md.GetMethodDefinition(handle);
                // Methods with no body have a zero address and are skipped.
                if (md.GetString(method.Name) != "ConfigureStreamDeckCounter" || method.RelativeVirtualAddress == 0) continue;
                var il = pe.GetMethodBody(method.RelativeVirtualAddress).GetILBytes()!;
                for (int offset = 0; offset < il.Length;)
                {
                    ushort code = il[offset++];
                    // 0xFE is the prefix of two-byte opcodes; a prefix as the last byte is
                    // malformed.
                    if (code == 0xfe) { if (offset == il.Length) return false; code = (ushort)(0xfe00 | il[offset++]); }
                    if (!Codes.TryGetValue(code, out var op)) return false;
                    int skip = op.OperandType switch
                    {
                        OperandType.InlineNone => 0,
                        OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                        OperandType.InlineVar => 2,
                        OperandType.InlineI8 or OperandType.InlineR => 8,
                        OperandType.InlineSwitch when offset + 4 <= il.Length => SwitchSize(il, offset),
                        _ => 4
                    };
                    // Rejects negative or overlong operands, including a switch whose count could
                    // not be read, which falls to the default size of 4.
                    if (skip < 0 || skip > il.Length - offset) return false;
                    if (op.Value == OpCodes.Stfld.Value && fields.TryGetValue(BitConverter.ToInt32(il, offset), out var field)) required.Remove(field);
                    offset += skip;
                }
                // Only the first bodied ConfigureStreamDeckCounter decides; no MainWindow or no
                // such method yields false below.
                return required.Count == 0;
            }
        }
        return false;
    }

    private static int SwitchSize(byte[] il, int offset)
    {
        int count = BitConverter.ToInt32(il, offset);
        // A switch operand is a 4-byte count followed by that many 4-byte targets, so count 3
        // gives 16; checking the count against the remaining bytes first keeps 4 * count from
        // overflowing.
        return count >= 0 && count <= (il.Length - offset - 4) / 4 ? 4 + (4 * count) : -1;
    }
}
