/*
 * Holds the key material built into the program, keyed by identifier. It is decoded from Base64
 * once, when the class initializes, into the name-to-bytes dictionary that Avaliar takes as
 * chaves.
 */
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Licenca;

public static class ChavesDaFlex
{
    private static readonly System.Collections.Generic.Dictionary<string, string> Base64 = new()
    {
        ["flex-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6p9X8KZYdB9ipzab3gmTaQLu5poJnppjNuYERrX1KJISG2roKT1OrowmAz1DxSLGeeawa9zRA8nNk3xj9U05yg==",
    };

    public static IReadOnlyDictionary<string, byte[]> Embutidas { get; } = Base64
        .ToDictionary(p => p.Key, p => System.Convert.FromBase64String(p.Value));
}
